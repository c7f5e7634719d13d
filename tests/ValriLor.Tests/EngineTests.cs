/*
 * Checks Engine's private Parse, which splits raw fix output into a status taken from an
 * @@STATUS:...@@ marker and the remaining text. It also checks that EnginePath writes out the
 * embedded script. Both private methods are reached through reflection.
 */
using System.IO;
using System.Reflection;
using ValriLor;
using Xunit;

namespace ValriLor.Tests
{
    // Engine: the embedded fix script, and Parse, which every fix's output passes through.
    public class EngineTests
    {
        private static RunResult Parse(string raw) =>
            (RunResult)typeof(Engine).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { raw })!;

        [Fact]
        public void StatusIsTakenAndItsLineHidden()
        {
            // The whole line holding the marker is dropped, including the words around it, and the
            // final newline leaves no empty last line.
            var r = Parse("שורה א\nלפני @@STATUS:BLOCKED@@ אחרי\nשורה ב\n");
            Assert.Equal("BLOCKED", r.Status);
            Assert.Equal("שורה א\nשורה ב", r.Text);
        }

        [Fact]
        public void NoMarkerMeansOk()
        {
            // With no marker the status falls back to "OK" and the text passes through unchanged.
            var r = Parse("נמחקו 3 קבצים");
            Assert.Equal("OK", r.Status);
            Assert.Equal("נמחקו 3 קבצים", r.Text);
        }

        [Fact]
        public void LastMarkerWins()
        {
            // Only the status is asserted here, and it comes from the later marker.
            Assert.Equal("ELEVATE", Parse("@@STATUS:NOOP@@\nטקסט\n@@STATUS:ELEVATE@@").Status);
        }

        [Fact]
        public void CrlfParsesLikeLf()
        {
            var crlf = Parse("א\r\nב\r\n@@STATUS:FAIL@@\r\n");
            var lf = Parse("א\nב\n@@STATUS:FAIL@@\n");
            Assert.Equal(lf.Status, crlf.Status);
            Assert.Equal(lf.Text, crlf.Text);
            // Carriage returns are removed, so Windows line endings give the same text as bare
            // newlines.
            Assert.DoesNotContain("\r", crlf.Text);
        }

        [Fact]
        public void EngineScriptIsEmbeddedAndExtractedWithItsBom()
        {
            var path = (string)typeof(Engine).GetMethod("EnginePath", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, null)!;
            var bytes = File.ReadAllBytes(path);
            // The first three bytes must be the byte order mark; the range also needs the file to
            // hold at least three bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            Assert.Contains("@@STATUS:", File.ReadAllText(path));
        }
    }
}
