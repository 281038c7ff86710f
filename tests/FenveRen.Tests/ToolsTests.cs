using System;
using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    public class ToolsTests
    {
        // program_settings.xml holds the licence password only through this property: the getter
        // encrypts on save and the setter decrypts on load.
        [Fact]
        public void LicensePasswordSurvivesTheSettingsPropertyEncrypted()
        {
            ProgramSettings saved = new ProgramSettings();
            saved.SetLicensePassword("s3cret Pw!");
            string inFile = saved.AdminEmailPasswordEncrypted;

            ProgramSettings loaded = new ProgramSettings();
            loaded.AdminEmailPasswordEncrypted = inFile;

            Assert.NotEqual("s3cret Pw!", inFile);
            Assert.Equal("s3cret Pw!", loaded.GetLicensePassword());
        }

        // Configure reads .Length of what Decrypt gives, so no input may give null.
        [Fact]
        public void MissingOrDamagedPasswordDecryptsToEmpty()
        {
            ProgramSettings loaded = new ProgramSettings();
            loaded.AdminEmailPasswordEncrypted = new ProgramSettings().AdminEmailPasswordEncrypted;

            Assert.Equal("", loaded.GetLicensePassword());
            Assert.Equal("", Tools.Decrypt(null));
            Assert.Equal("", Tools.Decrypt("not base64!"));
            Assert.Equal("", Tools.Decrypt("QUJD"));
        }

        [Theory]
        [InlineData("jane.doe@mail.example.com", true)]
        [InlineData("jane doe@mail.example.com", false)]
        public void IsEmailAcceptsOnlyOnePlainAddress(string address, bool expected)
        {
            Assert.Equal(expected, Tools.isEmail(address));
        }

        // The server and the uploads share one format; anything else means "no time".
        [Fact]
        public void DateTextRoundTripsAndBadTextGivesMinValue()
        {
            DateTime afternoon = new DateTime(2009, 3, 27, 14, 5, 9);

            Assert.Equal("2009-03-27 14:05:09", Tools.ConvertDateTimeIntoString(afternoon));
            Assert.Equal(afternoon, Tools.ConvertStringIntoDateTime("2009-03-27 14:05:09\n"));
            Assert.Equal(DateTime.MinValue, Tools.ConvertStringIntoDateTime("Error. timed out"));
        }
    }
}
