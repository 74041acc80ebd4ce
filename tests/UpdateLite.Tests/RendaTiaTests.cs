/*
 * Tests separate RendaTia helpers (the CRC, progress weighting, localized dialog titles, the
 * factory-mode file and filter-key parsing), each against fixed inputs.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using RendaTia;
using Xunit;

namespace UpdateLite.Tests
{
    public class RendaTiaTests
    {
        [Fact]
        public void GetCRC_MatchesCrc32WithoutFinalXor()
        {
            AppFileCRC appFileCRC = new AppFileCRC();
            byte[] pagesAndRest = new byte[600];
            for (int i = 0; i < pagesAndRest.Length; i++)
                pagesAndRest[i] = (byte)(i * 7 + 3);

            // The standard CRC-32 check value of "123456789" is 0xCBF43926, and 0x340BC6D9 is that
            // value with every bit flipped.
            Assert.Equal(0x340BC6D9u, appFileCRC.GetCRC(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0x441C7556u, appFileCRC.GetCRC(pagesAndRest));
        }

        [Fact]
        public void GetPercentDelta_FollowsUsbAndBtWeights()
        {
            CalcProgressValue usb = new CalcProgressValue();
            // Start then Stop fix the step and the flag that separates the object named usb from
            // bt before any delta is asked for.
            usb.Start(CalcProgressValue.Calc_Step_Earse_BackUp_Section, true);
            usb.Stop();
            // With true, rises of 0→100 and 30→40 give 50 and 5, half the rise, while 50→100 gives
            // 0. With false, a fall from 80 to 20 gives 0, not −60.
            Assert.Equal(50, usb.GetPercentDelta(true, 0, 100));
            Assert.Equal(5, usb.GetPercentDelta(true, 30, 40));
            Assert.Equal(0, usb.GetPercentDelta(true, 50, 100));
            Assert.Equal(25, usb.GetPercentDelta(false, 75, 100));
            Assert.Equal(0, usb.GetPercentDelta(false, 80, 20));

            CalcProgressValue bt = new CalcProgressValue();
            bt.Start(CalcProgressValue.Calc_Step_Earse_BackUp_Section, false);
            bt.Stop();
            Assert.Equal(100, bt.GetPercentDelta(true, 0, 100));
            Assert.Equal(0, bt.GetPercentDelta(false, 0, 50));
        }

        [Fact]
        public void ConfigMultiLange_TakesSaveTitleFromTheCulturesFile()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                FileDialog fileDialog = new FileDialog();
                // ConfigMultiLange is called again after each culture change. The finally block
                // restores the thread's culture for later tests.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                fileDialog.ConfigMultiLange();
                Assert.Equal("Save File", fileDialog.Save.Title);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                fileDialog.ConfigMultiLange();
                Assert.Equal("保存文件", fileDialog.Save.Title);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void LiteFactoryMode_ReadsTheFactoryFile()
        {
            string factoryFile = System.AppDomain.CurrentDomain.BaseDirectory + "/BrasalorFactoryFile.txt";
            try
            {
                File.WriteAllText(factoryFile, "compxfactory=true");
                Assert.True(new LiteFactoryMode().IsFactoryMode);
                // The file must still be readable while another handle holds it open with
                // FileShare.Read.
                using (new FileStream(factoryFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.True(new LiteFactoryMode().IsFactoryMode);
                File.WriteAllText(factoryFile, "compxfactory=false");
                Assert.False(new LiteFactoryMode().IsFactoryMode);
            }
            finally
            {
                // Deleting the file keeps factory mode off for later tests.
                File.Delete(factoryFile);
            }
        }

        [Fact]
        public void HIDEndPointFilter_ReadsVidAndPidFromTheKey()
        {
            HIDEndPointFilter filter = new HIDEndPointFilter(new string[] { "vid_248a&pid_8266&mi_01&col05" });
            // The hex after vid_ and pid_ gives 0x248A and 0x8266, and mi_01&col05 plays no part.
            Assert.Equal(0x248A, filter.VendorID);
            Assert.Equal(0x8266, filter.ProductID);
        }
    }
}
