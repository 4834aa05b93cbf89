/*
 * Holds a Key and a Hash string as a settable record; both start null and nothing checks them.
 */
using System.Runtime.CompilerServices;

namespace Core.SignServer.Common
{
    public class RecordContract
    {
        public string Key { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public string Hash { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
    }
}
