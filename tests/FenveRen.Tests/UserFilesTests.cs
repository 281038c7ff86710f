/*
 * Sets up one user in memory and checks that each of its files survives a round trip through
 * XmlSerializer. NewUser fills a UserData and copies its fields into the other files, and each
 * test serializes one file to a string and reads it back. The user settings test also checks the
 * encrypted private password and the derived name and paths. The state info test also checks the
 * escaped directory path and the per-email dictionaries, and the usage test checks recorded
 * elements.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    // UserData.Save, the files' Save methods and Global's loaders all mention Global, whose fields
    // need WPF, so they cannot run under Mono. These tests set a user up through UserData and take
    // each file through the XmlSerializer that Save and the loaders use.
    public class UserFilesTests
    {
        /// <summary>
        /// InitializeFields runs first to create the file objects that Initialize and
        /// DuplicateUserFieldsAcrossFiles then fill; the directory path that
        /// DuplicateUserFieldsAcrossFiles spreads is what the state file test checks.
        /// </summary>
        private static UserData NewUser()
        {
            UserData user = new UserData();
            user.InitializeFields();
            user.userSettings.Initialize("17", "John", "Smith", "john@mail.example", "pub", "priv pw", "login", 4, "type", true);
            user.DuplicateUserFieldsAcrossFiles();
            return user;
        }

        [Fact]
        public void UserSettingsFileLoadsBackWithThePrivatePasswordEncrypted()
        {
            UserData user = NewUser();
            // The directory comes from last name, a comma, then first name: Smith and John give
            // Users\Smith,John\.
            Assert.Equal(@"Users\Smith,John\", user.UserDirectoryPath);
            Assert.Equal("john_sent@mail.example", user.SendCCEmailAddress);

            StringWriter file = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
            serializer.Serialize(file, user.userSettings);
            UserSettings loaded = (UserSettings)serializer.Deserialize(new StringReader(file.ToString()));

            Assert.True(loaded.ConfirmInitialize());
            // The serialized field holds the encrypted form, and only UserData.GetPrivatePassword
            // turns it back into the original text.
            Assert.NotEqual("priv pw", loaded.PrivatePassword);
            UserData back = new UserData();
            back.userSettings = loaded;
            Assert.Equal("priv pw", back.GetPrivatePassword());
            // The full name is the first name, a space, then the last name; the 4 and the true
            // passed to Initialize come back as the counter and the white-list flag.
            Assert.Equal("John Smith", back.FullName);
            Assert.Equal(4u, back.ContactsAddedCounter);
            Assert.True(back.UseWhiteListSystemForEmail);

            // A file without the address is refused, so the loaders give null.
            loaded.EmailAddress = "";
            Assert.False(loaded.ConfirmInitialize());
        }

        // A synced copy of user_state_info.xml goes through Global.RemoveEscapeCharactersFromStream
        // (Global cannot load here), which runs Regex.Unescape over the whole text: a plain
        // "Users\Smith" in the file would throw there.
        [Fact]
        public void UserStateFileLoadsBackAndSurvivesTheSyncedCopyUnescaping()
        {
            UserData user = NewUser();
            DateTime replied = new DateTime(2009, 3, 27, 14, 5, 9);
            user.userStateInfo.SetEmailReplyDate("uid1", replied);
            user.userStateInfo.SetPhotosHaveBeenDeleted("uid1_photo.jpg", true);
            user.userStateInfo.SetDownloadTheseEmailsLast("uid2", true);

            StringWriter file = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(UserStateInfo));
            serializer.Serialize(file, user.userStateInfo);
            UserStateInfo loaded = (UserStateInfo)serializer.Deserialize(new StringReader(file.ToString()));
            loaded.ConfirmInitialize();

            // Backslashes are stored doubled, so Regex.Unescape over the whole text turns each
            // pair into one instead of failing on an escape such as \S.
            Assert.Contains(@"<UserDirectoryPath>Users\\Smith,John\\</UserDirectoryPath>", file.ToString());
            Assert.Contains(@"<UserDirectoryPath>Users\Smith,John\</UserDirectoryPath>", Regex.Unescape(file.ToString()));
            // Restoring the loaded path halves the doubled backslashes again, giving the same path
            // that NewUser set up.
            Assert.Equal(@"Users\Smith,John\", Tools.RestoreFilePathForSerializingToXML(loaded.UserDirectoryPath));
            Assert.Equal(replied, loaded.EmailReplyDate["uid1"]);
            Assert.True(loaded.PhotosHaveBeenDeleted["uid1_photo.jpg"]);
            // The first removal finds uid2 and returns true; the second returns false because it
            // is already gone.
            Assert.True(loaded.RemoveDownloadTheseEmailsLast("uid2"));
            Assert.False(loaded.RemoveDownloadTheseEmailsLast("uid2"));
            // Nothing was ever added to the downloaded list, so it comes back empty.
            Assert.Empty(loaded.DownloadedEmailIdList);
        }

        [Fact]
        public void UsageFileKeepsTheRecordedElements()
        {
            // The element is started with the user id, a header label and two texts, finished, and
            // then added straight to CurrentElements, with nothing going through a recording
            // method.
            UsageRecorder usage = new UsageRecorder();
            UsageElement element = new UsageElement();
            element.Start("17", UsageRecorder.USAGE_HEADER_LABELS.GAMES, "Solitaire", "Played");
            element.Finish();
            usage.CurrentElements.Add(element);

            StringWriter file = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(UsageRecorder));
            serializer.Serialize(file, usage);
            UsageRecorder loaded = (UsageRecorder)serializer.Deserialize(new StringReader(file.ToString()));

            // Exactly one element comes back, and its major label is the first text given to
            // Start.
            Assert.Single(loaded.CurrentElements);
            Assert.Equal("Solitaire", loaded.CurrentElements[0].MajorLabel);
        }
    }
}
