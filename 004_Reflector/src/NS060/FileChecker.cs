using System.IO;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.NS060
{
    /// <summary>
    /// The result is stored in static fields, so only the first Exists call on any instance checks
    /// the disk. Later calls return that cached value, even for another file path.
    /// </summary>
    sealed class FileChecker
    {
        volatile static bool available;
        volatile static bool result;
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
