using System.IO;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.NS060
{
    /// <summary>
    /// The result is cached per instance, so each file is checked on the disk once.
    /// </summary>
    sealed class FileChecker
    {
        volatile bool available;
        volatile bool result;
        static object syncroot = new object();
        string file;

        public FileChecker(string file)
        {
            this.file = file;
        }

        public bool Exists()
        {
            // The lock keeps the check and the caching together so the disk is read only once.
            lock (syncroot)
            {
                if (available == false)
                {                                        
                    result = File.Exists(file);                    
                    available = true;
                }

                return result;
            }
        }
    }
}
