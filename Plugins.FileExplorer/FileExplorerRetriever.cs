using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
	/// <summary>
	/// Reports the folder shown in the file manager window the host asks about, read late-bound
	/// from the shell's automation object. Not cached: the window shows another folder once the
	/// user moves on.
	/// </summary>
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None)]
	public class FileExplorerRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			object shell = null;
			object windows = null;
			try
			{
				// Where the shell cannot be had, the error of the COM layer reaches the host, as the
				// other retrievers let theirs when their program cannot be reached.
				shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
				windows = Late(shell).Windows();
				int count = Late(windows).Count;
				for (int index = 0; index < count; index++)
				{
					object window = Late(windows).Item(index);
					if (window == null)
					{
						continue;
					}
					try
					{
						if (Convert.ToInt64(Late(window).HWND) == (long)application.WindowHandle)
						{
							return ToDocument(Late(Late(Late(Late(window).Document).Folder).Self).Path);
						}
					}
					finally
					{
						Marshal.ReleaseComObject(window);
					}
				}
				return null;
			}
			finally
			{
				if (windows != null)
				{
					Marshal.ReleaseComObject(windows);
				}
				if (shell != null)
				{
					Marshal.FinalReleaseComObject(shell);
				}
			}
		}

		/// <summary>The folder's path is the document; its last part (or a drive's path) is the group.</summary>
		private static DocumentInfo ToDocument(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}
			string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
			return new DocumentInfo
			{
				DocumentGroupName = name.Length > 0 ? name : path,
				DocumentName = path,
				DocumentType = "Folder"
			};
		}

		private static dynamic Late(object target) => ReflectionDynamicWrapperExtension.AsDynamic(target);
	}
}
