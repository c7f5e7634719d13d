/*
 * Tests TechAuth's password record, stored in the file at TechAuth.DataFilePath. xUnit builds a
 * fresh instance for each test and disposes it afterwards. Because the constructor and Dispose
 * both delete the file, each test starts and ends with no record. Keeping every test in one class
 * makes xUnit run them one after another, so no two tests touch the file at once.
 */
using System;
using System.IO;
using ValriLor;
using Xunit;

namespace ValriLor.Tests
{
    // The tests share TechAuth's data file, so they stay in one class and each removes it.
    public class TechAuthTests : IDisposable
    {
        /// <summary>
        /// Reuses Dispose to clear any file left by an earlier run before the test starts.
        /// </summary>
        public TechAuthTests() => Dispose();

        public void Dispose()
        {
            if (File.Exists(TechAuth.DataFilePath)) File.Delete(TechAuth.DataFilePath);
        }

        private static void WriteDataFile(string json)
        {
            // WriteAllText fails when the folder is missing, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(TechAuth.DataFilePath)!);
            File.WriteAllText(TechAuth.DataFilePath, json);
        }

        [Fact]
        public void WithNoRecordThereIsNoPassword()
        {
            Assert.False(TechAuth.HasPassword());
            Assert.False(TechAuth.Verify(""));
            Assert.False(TechAuth.Verify("anything"));
        }

        [Fact]
        public void SetPasswordIsReadBack()
        {
            TechAuth.SetPassword("tech-pass-1");
            Assert.True(TechAuth.HasPassword());
            Assert.True(TechAuth.Verify("tech-pass-1"));
            Assert.False(TechAuth.Verify("tech-pass-2"));
        }

        [Fact]
        public void MalformedRecordFailsWithoutThrowing()
        {
            // A salt that is not Base64, and then a hash that is not, must each make Verify return
            // false and not throw.
            WriteDataFile("{\"set\":true,\"salt\":\"not base64!\",\"hash\":\"AAAA\",\"iters\":1000}");
            Assert.False(TechAuth.Verify("x"));
            WriteDataFile("{\"set\":true,\"salt\":\"AAAAAAAAAAAAAAAAAAAAAA==\",\"hash\":\"%%%\",\"iters\":1000}");
            Assert.False(TechAuth.Verify("x"));
        }

        [Fact]
        public void MkhashRecordVerifiesItsOwnPassword()
        {
            string a = TechAuth.MakeRecordJson("pw-1234"), b = TechAuth.MakeRecordJson("pw-1234");
            // Two records for the same password differ, so each call adds something random, yet
            // the stored one still verifies.
            Assert.NotEqual(a, b);
            WriteDataFile(a);
            Assert.True(TechAuth.Verify("pw-1234"));
            Assert.False(TechAuth.Verify("pw-12345"));
        }

        [Fact]
        public void SelfTestPasses()
        {
            string r = TechAuth.SelfTest();
            // SelfTest returns a key=value report, and both of these flags must read True.
            Assert.Contains("roundtrip_match=True", r);
            Assert.Contains("wrong_rejected=True", r);
        }
    }
}
