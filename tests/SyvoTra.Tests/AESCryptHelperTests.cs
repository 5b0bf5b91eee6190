using CommonClass;
using Xunit;

namespace SyvoTra.Tests
{
    public class AESCryptHelperTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBackOnlyWithTheSamePassword()
        {
            string enc = AESCryptHelper.encrypt("box-password é", "k3y");
            Assert.StartsWith("U2FsdGVkX1", enc); // "Salted__" header
            Assert.Equal("box-password é", AESCryptHelper.decrypt(enc, "k3y"));
            Assert.NotEqual("box-password é", AESCryptHelper.decrypt(enc, "other"));
            Assert.Equal("", AESCryptHelper.decrypt("", "k3y"));
        }

        [Fact]
        public void EncoderAndDecoderRoundTripTheThreeMappedCharacters()
        {
            string encoded = AESCryptHelper.zendafenEncoder("a/b+c\nd");
            Assert.Equal("ax=xbc=ccv=vd", encoded);
            Assert.Equal("a/b+c\nd", AESCryptHelper.zendafenDecoder(encoded));
        }
    }
}
