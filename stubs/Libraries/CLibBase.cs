// Stand-in for CLibBase's Windows share log-on (a sign-in service, not rebuilt): no log-on
// happens, and the remote folder is then read as a local path.
using System;

namespace CLibBase
{
    public class FromSharedFoldersInDomain : IDisposable
    {
        public FromSharedFoldersInDomain(string path, string user, string password)
        {
        }

        public void Dispose()
        {
        }
    }
}
