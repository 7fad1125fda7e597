/*
 * Holds a file's name and its raw bytes in memory.
 */
using System.Net.Http;
using System.Net.Http.Headers;


namespace LANLETRA.OpenAuth
{
    public class MemoryFileContent
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

}
