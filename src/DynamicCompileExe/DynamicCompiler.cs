/*
 * Builds a standalone Windows executable at run time. A chosen firmware image is copied with its
 * leading region filled with 0xFF, embedded as a resource, and compiled together with a fixed list
 * of source files through CSharpCodeProvider. CreateTempFile produces the patched copy beside the
 * input, BulidExe compiles and then deletes that copy, and the outcome is reported only through
 * message boxes.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;
using RendaTia;

namespace DynamicCompileExe
{
    public class DynamicCompiler
    {
        /// <summary>
        /// Reads the whole file and overwrites its first 20480 bytes for THREE_MODE, or 28672 bytes
        /// for every other type, with 0xFF. These are the same offsets AppUSB passes to
        /// SetFileStartAddr. A file shorter than that length makes the loop throw
        /// IndexOutOfRangeException.
        /// </summary>
        private string CreateTempFile(string fileName, APP_Enum.BinFileType fileType)
        {
            byte[] fileBytes = File.ReadAllBytes(fileName);
            int blankLength = fileType == APP_Enum.BinFileType.THREE_MODE ? 20480 : 28672;
            for (int i = 0; i < blankLength; i++)
            {
                fileBytes[i] = 0xFF;
            }

            // The name is appended to the directory string directly, so C:\fw\a.bin becomes
            // C:\fw/compxbinfilea.bin. An existing file of that name is overwritten by
            // FileMode.Create.
            String tempName = "/compxbinfile" + Path.GetFileNameWithoutExtension(fileName) + ".bin";
            String tempPath = Path.GetDirectoryName(fileName) + tempName;
            FileStream stream = new FileStream(tempPath, FileMode.Create);
            stream.Write(fileBytes, 0, fileBytes.Length);
            stream.Close();
            return tempPath;
        }

        /// <summary>
        /// Every path returns true, so callers learn about success or compile errors only from the
        /// message box shown here.
        /// </summary>
        public bool BulidExe(APP_Enum.BinFileType fileType, string binFileName, string exeFileName)
        {
            CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateExecutable = true;
            // The icon path and all source paths below are relative, so they resolve against the
            // process working directory, not the executable's location.
            parameters.CompilerOptions = "-t:winexe";
            parameters.CompilerOptions += " -win32icon:logo.ico";
            parameters.MainClass = "UpdateLite.Program";
            parameters.GenerateInMemory = false;
            parameters.OutputAssembly = exeFileName;
            parameters.IncludeDebugInformation = false;

            parameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            parameters.ReferencedAssemblies.Add("System.Data.DataSetExtensions.dll");
            parameters.ReferencedAssemblies.Add("System.Deployment.dll");
            parameters.ReferencedAssemblies.Add("System.Drawing.dll");
            parameters.ReferencedAssemblies.Add("System.Net.Http.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.Linq.dll");

            if (File.Exists(binFileName))
            {
                // The patched copy must exist until CompileAssemblyFromFile returns, because the
                // compiler reads it to embed it; it is deleted right after.
                String tempFile = CreateTempFile(binFileName, fileType);
                parameters.EmbeddedResources.Add(tempFile);

                String[] sourceFiles =
                {
                    "../../../UpdateLite/Program.cs",
                    "../../../UpdateLite/FormMain.cs",
                    "../../../UpdateLite/FormMain.Designer.cs",
                    "../../../UpdateLite/LiteFactoryMode.cs",
                    "../../../RendaTia/APP_Enum.cs",
                    "../../../RendaTia/AppFileCRC.cs",
                    "../../../RendaTia/AppUSB.cs",
                    "../../../RendaTia/CalcProgressValue.cs",
                    "../../../RendaTia/FileDialog.cs",
                    "../../../RendaTia/Language.cs",
                    "../../../RendaTia/USBDeviceSet.cs",
                    "../../../RendaTia/UsbDeviceControl/UsbNode.cs",
                    "../../../RendaTia/LiteLib/LiteResourcesManager.cs",
                    "../../../RendaTia/LiteLib/UsbPacketSender.cs",
                    "../../../DynamicCompileExe/DynamicCompiler.cs",
                    "../../../../stubs/Splash.IO.PORTS.cs",
                    "../../../../stubs/System.Management.cs",
                    "../../../../stubs/WindUSB.cs"
                };

                CompilerResults results = provider.CompileAssemblyFromFile(parameters, sourceFiles);
                File.Delete(tempFile);

                // The Errors collection also holds warnings, so a build that produces only
                // warnings is shown as a list here rather than as success.
                if (results.Errors.Count > 0)
                {
                    StringBuilder errorText = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                    {
                        errorText.AppendLine(error.ToString());
                    }
                    MessageBox.Show(errorText.ToString());
                }
                else
                {
                    MessageBox.Show("编译成功");
                }
            }
            else
            {
                MessageBox.Show("编译失败，找不到升级文档");
            }
            return true;
        }
    }
}
