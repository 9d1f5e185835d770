// Host SDK stand-in: the host's stored-password protection; its protected form is Base64 of the UTF-8 text, and Unprotect reverses that (no encryption here).
using System.Text;

namespace Finkit.ManicTime.Shared.Security
{
    public static class PasswordProtector
    {
        public static string Unprotect(string protectedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedPassword));
    }
}
