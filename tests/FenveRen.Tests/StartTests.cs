using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    // Install.SetupUsers reads every per-user list of ListOfUsers at the same index, so a record
    // must add to every list or the setup fails part way.
    public class StartTests
    {
        [Fact]
        public void ListOfUsers_RecordOfNineFields_IsReadWithAnEmptyPasswordType()
        {
            ListOfUsers users = new ListOfUsers(
                "Smith,Ann;ann;ann@example.test;priv1;pub1;pass1;Leeds;41;3\n\n" +
                "Jones,Bob;bob;bob@example.test;priv2;pub2;pass2;York;42;5;picture");

            Assert.Equal(new[] { "ann@example.test", "bob@example.test" }, users.UserEmails);
            Assert.Equal(new[] { "", "picture" }, users.UserPasswordType);
        }
    }
}
