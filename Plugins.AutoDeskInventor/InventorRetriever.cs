/*
 * Reports the document open in one particular desktop application and caches the last answer per
 * process. CheckForProcess picks the process by name. GetDocumentInfo calls GetActiveDocument,
 * stores the result by process id, and falls back to the stored value when the COM server asks to
 * be called again later. GetActiveDocument reaches the application's COM object through late-bound
 * dynamic call sites, reads a value from its active object, derives a group name and a name from
 * that value, and passes the COM object to a Marshal method in a finally block. The call sites
 * live in a static nested class, are built on first use, and are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DocumentCachingEnabled)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// The HRESULT matched in GetDocumentInfo. It is larger than int.MaxValue, so the filter casts
    /// it unchecked: 2147549450 - 4294967296 = -2147417846, which is the signed value
    /// COMException.HResult holds.
    /// </summary>
    private const uint ServerCallRetryLater = 2147549450U;

    /// <summary>
    /// Compares the process name with the table string under key 25963, ignoring case, so the same
    /// name with different casing still matches.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(
            application.ProcessName,
            StringTable.LookupString(25963),
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Keeps each answer for its program instance; when the program asks to be called again
    /// later, answers what it last kept for that instance.
    /// </summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        // A null ProcessId becomes the empty string, so all such calls share one cache slot; an id
        // of 4120 becomes the key "4120".
        string instance = application.ProcessId?.ToString() ?? string.Empty;
        try
        {
            // The result is stored before it is returned, even when GetActiveDocument gives null,
            // so a later retry-later reply for this process also yields null.
            return documentCache[instance] = GetActiveDocument();
        }
        catch (COMException e) when (e.HResult == unchecked((int)ServerCallRetryLater))
        {
            // Only the retry-later HRESULT is swallowed; any other exception propagates. If
            // nothing has been stored for this process yet, GetValueOrDefault returns null.
            return documentCache.GetValueOrDefault(instance);
        }
    }

    /// <summary>
    /// Returns null when the string test on the read value is true, and otherwise a DocumentInfo
    /// with group, name and type filled in. COM and binder exceptions propagate to GetDocumentInfo
    /// after the finally block has run.
    /// </summary>
    private DocumentInfo GetActiveDocument()
    {
        // Declared outside the try so the finally block can see it; if obtaining the object
        // throws, it stays null and nothing is passed to the Marshal call.
        object application = null;
        try
        {
            // Obtains the application object by the name stored under key 25952; the member and
            // method names used below are also table strings, read when each site is built.
            application = MarshalEx.GetActiveObject(StringTable.LookupString(25952));

            // Each call site is created only on first use and then kept in CallSiteCache, so later
            // calls reuse its cached binding rules instead of building a new binder each time.
            if (CallSiteCache.ActiveObjectMemberSite == null)
            {
                CallSiteCache.ActiveObjectMemberSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25933),
                        typeof(InventorRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }
                    )
                );
            }

            // Describes a call to a static method named by key 25916. Its first argument is the
            // type the method is called on (UseCompileTimeType with IsStaticType), and its second
            // is the dynamic value.
            if (CallSiteCache.WrapDynamicSite == null)
            {
                CallSiteCache.WrapDynamicSite = CallSite<Func<CallSite, Type, object, object>>.Create(
                    Binder.InvokeMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25916),
                        null,
                        typeof(InventorRetriever),
                        new[]
                        {
                            CSharpArgumentInfo.Create(
                                CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType,
                                null
                            ),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }
                    )
                );
            }

            // Wraps the application object with that static method on
            // ReflectionDynamicWrapperExtension, then reads the member named by key 25933 from the
            // wrapper; the result is the object queried next.
            object activeObject = CallSiteCache.ActiveObjectMemberSite.Target(
                CallSiteCache.ActiveObjectMemberSite,
                CallSiteCache.WrapDynamicSite.Target(
                    CallSiteCache.WrapDynamicSite,
                    typeof(ReflectionDynamicWrapperExtension),
                    application
                )
            );

            // The same two steps follow for the active object: a separate wrap site, built the
            // same way, and a member read of the name under key 25913.
            if (CallSiteCache.FullNameMemberSite == null)
            {
                CallSiteCache.FullNameMemberSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25913),
                        typeof(InventorRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }
                    )
                );
            }

            if (CallSiteCache.WrapDocumentSite == null)
            {
                CallSiteCache.WrapDocumentSite = CallSite<Func<CallSite, Type, object, object>>.Create(
                    Binder.InvokeMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25916),
                        null,
                        typeof(InventorRetriever),
                        new[]
                        {
                            CSharpArgumentInfo.Create(
                                CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType,
                                null
                            ),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }
                    )
                );
            }

            // fullName stays dynamic; it feeds the string test, the Path call and the final
            // conversion below.
            object fullName = CallSiteCache.FullNameMemberSite.Target(
                CallSiteCache.FullNameMemberSite,
                CallSiteCache.WrapDocumentSite.Target(
                    CallSiteCache.WrapDocumentSite,
                    typeof(ReflectionDynamicWrapperExtension),
                    activeObject
                )
            );

            if (CallSiteCache.StringTestIsTrueSite == null)
            {
                CallSiteCache.StringTestIsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(
                    Binder.UnaryOperation(
                        CSharpBinderFlags.None,
                        ExpressionType.IsTrue,
                        typeof(InventorRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }
                    )
                );
            }

            // Invokes the static string method named by key 25898 with fullName; the IsTrue site
            // then turns that dynamic result into a bool for the if.
            if (CallSiteCache.StringInvokeSite == null)
            {
                CallSiteCache.StringInvokeSite = CallSite<Func<CallSite, Type, object, object>>.Create(
                    Binder.InvokeMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25898),
                        null,
                        typeof(InventorRetriever),
                        new[]
                        {
                            CSharpArgumentInfo.Create(
                                CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType,
                                null
                            ),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }
                    )
                );
            }

            if (CallSiteCache.StringTestIsTrueSite.Target(
                    CallSiteCache.StringTestIsTrueSite,
                    CallSiteCache.StringInvokeSite.Target(CallSiteCache.StringInvokeSite, typeof(string), fullName)
                ))
            {
                // The caller receives this null and caches it for the process.
                return null;
            }

            DocumentInfo document = new DocumentInfo();

            if (CallSiteCache.ToStringSite == null)
            {
                CallSiteCache.ToStringSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(InventorRetriever))
                );
            }

            // Calls the static Path method named by key 25884 on fullName; the conversion site
            // turns its dynamic result into the string stored as the group name.
            if (CallSiteCache.PathInvokeSite == null)
            {
                CallSiteCache.PathInvokeSite = CallSite<Func<CallSite, Type, object, object>>.Create(
                    Binder.InvokeMember(
                        CSharpBinderFlags.None,
                        StringTable.LookupString(25884),
                        null,
                        typeof(InventorRetriever),
                        new[]
                        {
                            CSharpArgumentInfo.Create(
                                CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType,
                                null
                            ),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }
                    )
                );
            }

            document.DocumentGroupName = CallSiteCache.ToStringSite.Target(
                CallSiteCache.ToStringSite,
                CallSiteCache.PathInvokeSite.Target(CallSiteCache.PathInvokeSite, typeof(Path), fullName)
            );

            if (CallSiteCache.ToStringValueSite == null)
            {
                CallSiteCache.ToStringValueSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(InventorRetriever))
                );
            }

            // The name is the whole value converted to string, not a part of it, and it uses its
            // own conversion site.
            document.DocumentName = CallSiteCache.ToStringValueSite.Target(CallSiteCache.ToStringValueSite, fullName);
            // The type label is a fixed table string, the same for every document.
            document.DocumentType = StringTable.LookupString(25872);
            return document;
        }
        finally
        {
            // Runs whether the method returns a document, returns null or throws, so the
            // application object reaches the Marshal call in every case where it was obtained.
            if (CallSiteCache.ApplicationSetIsTrueSite == null)
            {
                CallSiteCache.ApplicationSetIsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(
                    Binder.UnaryOperation(
                        CSharpBinderFlags.None,
                        ExpressionType.IsTrue,
                        typeof(InventorRetriever),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }
                    )
                );
            }

            // The null operand is flagged Constant because it is a literal; the NotEqual result is
            // dynamic and needs the IsTrue site to drive the if.
            if (CallSiteCache.ComparisonSite == null)
            {
                CallSiteCache.ComparisonSite = CallSite<Func<CallSite, object, object, object>>.Create(
                    Binder.BinaryOperation(
                        CSharpBinderFlags.None,
                        ExpressionType.NotEqual,
                        typeof(InventorRetriever),
                        new[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
                        }
                    )
                );
            }

            if (CallSiteCache.ApplicationSetIsTrueSite.Target(
                    CallSiteCache.ApplicationSetIsTrueSite,
                    CallSiteCache.ComparisonSite.Target(CallSiteCache.ComparisonSite, application, null)
                ))
            {
                if (CallSiteCache.ReleaseSite == null)
                {
                    CallSiteCache.ReleaseSite = CallSite<Action<CallSite, Type, object>>.Create(
                        Binder.InvokeMember(
                            CSharpBinderFlags.ResultDiscarded,
                            StringTable.LookupString(25856),
                            null,
                            typeof(InventorRetriever),
                            new[]
                            {
                                CSharpArgumentInfo.Create(
                                    CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType,
                                    null
                                ),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                            }
                        )
                    );
                }

                // Invokes the static Marshal method named by key 25856 with the application object
                // and discards its result.
                CallSiteCache.ReleaseSite.Target(CallSiteCache.ReleaseSite, typeof(Marshal), application);
            }
        }
    }

    /// <summary>
    /// Maps process id strings to the last DocumentInfo read for that process; each successful read
    /// overwrites the entry, including with null, and no entry is ever removed.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> documentCache = new Dictionary<string, DocumentInfo>();

    /// <summary>
    /// Holds one lazily built dynamic call site per operation above; the fields are static, so
    /// every InventorRetriever instance shares them.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, Type, object, object>> WrapDynamicSite;
        public static CallSite<Func<CallSite, object, object>> ActiveObjectMemberSite;
        public static CallSite<Func<CallSite, Type, object, object>> WrapDocumentSite;
        public static CallSite<Func<CallSite, object, object>> FullNameMemberSite;
        public static CallSite<Func<CallSite, Type, object, object>> StringInvokeSite;
        public static CallSite<Func<CallSite, object, bool>> StringTestIsTrueSite;
        public static CallSite<Func<CallSite, Type, object, object>> PathInvokeSite;
        public static CallSite<Func<CallSite, object, string>> ToStringSite;
        public static CallSite<Func<CallSite, object, string>> ToStringValueSite;
        public static CallSite<Func<CallSite, object, object, object>> ComparisonSite;
        public static CallSite<Func<CallSite, object, bool>> ApplicationSetIsTrueSite;
        public static CallSite<Action<CallSite, Type, object>> ReleaseSite;
    }
}
