/*
 * Checks that XRayConfig, reached through its Instance, writes a default XML file when none
 * exists, lists three entries with CP chosen first, and keeps a changed choice and port across
 * Save and Load. The test also expects an unknown source name to survive a round trip while
 * leaving no entry chosen.
 */
using System;
using System.IO;
using FENVOZO.XRaySource;
using Xunit;

namespace FENVOZO.XRaySource.Tests
{
    public class XRayConfigTests
    {
        [Fact]
        public void DefaultFileIsWrittenAndTheChosenEntryComesBackAfterSaveAndLoad()
        {
            // XRayConfig joins the folder and the file name with a backslash.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\XRayConfig.xml");

            // The file was just deleted, so the asserts below expect the defaults to be written
            // here.
            XRayConfig config = XRayConfig.Instance;

            Assert.True(File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\XRayConfig.xml"));
            Assert.Equal(new[] { "CP", "YXLON", "PPX160" }, config.SubNodes.ConvertAll(n => n.Name));
            Assert.Equal("CP", config.CurrentXRayInfo.Name);
            Assert.Equal(9600, config.CurrentXRayInfo.BaudRate);
            Assert.Equal("FENVOZO.XRaySource.CPXRaySource", config.CurrentXRayInfo.ClassFullName);

            // Setting the name is expected to switch CurrentXRayInfo at once, before any save.
            config.CurrentXRaySourceName = "PPX160";
            Assert.Equal("FENVOZO.XRaySource.PPX160XRaySource", config.CurrentXRayInfo.ClassFullName);
            config.CurrentXRayInfo.ComunicationPort = "/dev/ttyS3";
            config.Save();
            // Load rereads the file, so the asserts below check stored values, not the objects
            // just edited.
            config.Load();

            Assert.Equal("PPX160", config.CurrentXRaySourceName);
            Assert.Equal("PPX160", config.CurrentXRayInfo.Name);
            // The test never sets 19200, so it must come from the default PPX160 entry.
            Assert.Equal(19200, config.CurrentXRayInfo.BaudRate);
            Assert.Equal("/dev/ttyS3", config.CurrentXRayInfo.ComunicationPort);
            Assert.Equal(3, config.SubNodes.Count);

            // A name with no entry leaves no entry chosen, when set and when loaded.
            config.CurrentXRaySourceName = "GONE";
            Assert.Null(config.CurrentXRayInfo);
            config.Save();
            config.Load();
            Assert.Equal("GONE", config.CurrentXRaySourceName);
            Assert.Null(config.CurrentXRayInfo);
        }
    }
}
