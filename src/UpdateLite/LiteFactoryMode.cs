/*
 * Sets IsFactoryMode when a marker text file in the application base directory exists and its
 * first line contains compxfactory=true.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace UpdateLite
{
    public class LiteFactoryMode
    {
        public bool IsFactoryMode;

        public LiteFactoryMode()
        {
            GetFactoryFile();
        }

        /// <summary>
        /// Only the first line is read, and the match is a case-sensitive substring search, so the
        /// flag may appear anywhere in that line. Any read error is swallowed and leaves
        /// IsFactoryMode false.
        /// </summary>
        private void GetFactoryFile()
        {
            String curPath = AppDomain.CurrentDomain.BaseDirectory;
            String factoryFilePath = curPath + "/BrasalorFactoryFile.txt";
            if (File.Exists(factoryFilePath))
            {
                try
                {
                    using (FileStream stream = new FileStream(factoryFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.Default))
                        {
                            String readLine = reader.ReadLine();
                            if (readLine != null && readLine.IndexOf("compxfactory=true") >= 0)
                            {
                                IsFactoryMode = true;
                            }
                        }
                    }
                }
                catch 
                { }
            }
        }
    
    }
}
