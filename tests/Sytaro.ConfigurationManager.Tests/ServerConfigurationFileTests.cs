/*
 * Writes a minimal exe.config with one appSettings key to a per-test temp path and tests
 * ServiceControllerProvider's section helpers on it. A custom section reads back as null until
 * AddUpdateSection declares it. A value saved into that section through System.Configuration is
 * then read back. A second AddUpdateSection neither declares the section again nor loses that
 * value or the existing appSettings key.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Sytaro.ConfigurationManager.Providers;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class ServerConfigurationFileTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"server-{Guid.NewGuid():N}.exe.config");

        public ServerConfigurationFileTests()
        {
            File.WriteAllText(_path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" +
                "  <appSettings>\n    <add key=\"WebAPIEnabled\" value=\"false\" />\n  </appSettings>\n</configuration>\n");
        }

        public void Dispose() => File.Delete(_path);

        [Fact]
        public void AddUpdateSection_AddsMissingSectionOnce_ReadBackAsAppSettings()
        {
            // A section that is not declared reads back as null rather than throwing.
            Assert.Null(ServiceControllerProvider.GetConfigurationValuesAppSettingsSection(_path, "ActiveDirectory"));

            ServiceControllerProvider.AddUpdateSection(_path, "ActiveDirectory");
            // The value is added through the standard configuration API; GetSection finds the
            // section only because AddUpdateSection has just declared it.
            var config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = _path }, ConfigurationUserLevel.None);
            ((AppSettingsSection)config.GetSection("ActiveDirectory")).Settings.Add("domain", "corp.example");
            config.Save(ConfigurationSaveMode.Modified);
            // Running the helper on a section that is already declared must keep both its
            // declaration and its saved value.
            ServiceControllerProvider.AddUpdateSection(_path, "ActiveDirectory");

            // Collects the configSections declarations named ActiveDirectory; a duplicate
            // declaration would fail Assert.Single.
            var declared = XDocument.Load(_path).Root.Element("configSections").Elements("section")
                .Where(s => (string)s.Attribute("name") == "ActiveDirectory");
            Assert.Single(declared);
            Assert.Equal("corp.example",
                ServiceControllerProvider.GetConfigurationValuesAppSettingsSection(_path, "ActiveDirectory").Settings["domain"].Value);
            // The original appSettings key survives both calls and the save.
            Assert.Equal("false",
                ServiceControllerProvider.GetConfigurationValuesAppSettingsSection(_path, "appSettings").Settings["WebAPIEnabled"].Value);
        }
    }
}
