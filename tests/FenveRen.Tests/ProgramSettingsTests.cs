using System;
using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    public class ProgramSettingsTests
    {
        [Fact]
        public void InvalidLicenseGraceCountsAtMostOneDayPer24Hours()
        {
            ProgramSettings settings = new ProgramSettings();

            settings.InvalidInstanceOfProgramFound();
            settings.InvalidInstanceOfProgramFound();
            Assert.Equal(1u, settings.NumDaysWithInvalidLicense);

            settings.LastInvalidDate = DateTime.Now.AddHours(-25);
            settings.InvalidInstanceOfProgramFound();
            Assert.Equal(2u, settings.NumDaysWithInvalidLicense);
            Assert.Equal(13u, settings.NumberOfDaysLeftTillExpiry());
        }

        [Fact]
        public void InvalidLicenseGraceCountsAtOnceWhenTheLastDateIsInTheFuture()
        {
            ProgramSettings settings = new ProgramSettings();
            settings.LastInvalidDate = DateTime.Now.AddDays(3);

            settings.InvalidInstanceOfProgramFound();

            Assert.Equal(1u, settings.NumDaysWithInvalidLicense);
            Assert.True(settings.LastInvalidDate <= DateTime.Now);
        }

        // With no settings file, FenveRen's start makes the settings from scratch on Instance,
        // which has no admin mail state yet, and loads them before Install's licence check.
        [Fact]
        public void SettingsMadeFromScratchLoadWithoutAdminMailState()
        {
            ProgramSettings.Instance.Load();
        }
    }
}
