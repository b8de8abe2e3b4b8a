/*
 * Checks that CommonDAO encryption round-trips under its key and that the MD5 helper gives its 32-
 * and 16-character forms.
 */
using PelsaNo;
using Xunit;

namespace PelsaNo.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBackAndAnotherKeyGivesEmpty()
        {
            string encrypted = CommonDAO.Encrypt("Data Source=db;密码", "12345678");

            Assert.NotEqual("Data Source=db;密码", encrypted);
            Assert.Equal("Data Source=db;密码", CommonDAO.Decrypt(encrypted, "12345678"));
            Assert.Equal("", CommonDAO.Decrypt(encrypted, "87654321"));
        }

        [Fact]
        public void GetMd5GivesThe32And16CharacterForms()
        {
            CommonDAO dao = new CommonDAO();

            Assert.Equal("E10ADC3949BA59ABBE56E057F20F883E", dao.GetMd5(32, "123456"));
            // The 16-character form is the 32-character one from index 8 to 23.
            Assert.Equal("49BA59ABBE56E057", dao.GetMd5(16, "123456"));
        }
    }
}
