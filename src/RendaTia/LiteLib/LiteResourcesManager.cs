/*
 * Finds an update file embedded as a manifest resource, and keeps the bin file type chosen in the
 * form as shared static state.
 */
using System.IO;
using System.Reflection;

namespace RendaTia.LiteLib
{
    public class LiteResourcesManager
    {
        private const string LiteFilePrefix = "compxbinfile";

        public static APP_Enum.BinFileType FileType;

        //DynamicCompiler编译的升级程序自带的升级文件，没有时返回null
        public static byte[] GetLiteFile(out string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Only the first matching resource is read, and the prefix is cut off to give
                // fileName, e.g. "compxbinfileapp.bin" gives "app.bin".
                if (name.StartsWith(LiteFilePrefix))
                {
                    fileName = name.Substring(LiteFilePrefix.Length);
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            fileName = null;
            return null;
        }
    }
}
