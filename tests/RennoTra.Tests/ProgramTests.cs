/*
 * Runs the built program as a child dotnet process, one command per Run call, and checks the text
 * it prints and the files it leaves behind. Each test gets a fresh temp folder as its working
 * directory, and the home subfolder inside it is passed as QUATEFEN_HOME, so key files and
 * notifications.txt land there and are deleted with the folder. Commands depend on order: -gkey
 * must write keys before -e can wrap the content key for every address, and -d needs both the .gxk
 * file and the reader's key.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RennoTra.Tests
{
    // Runs the built program as a user does, with its own key folder and working folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts with an empty folder.
        /// </summary>
        private readonly string strDir = Directory.CreateTempSubdirectory("rennotra").FullName;

        public void Dispose()
        {
            Directory.Delete(strDir, true);
        }

        private string Run(params string[] args)
        {
            ProcessStartInfo objInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = strDir, RedirectStandardOutput = true };
            objInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RennoTra.dll"));
            foreach (string strArg in args)
            {
                objInfo.ArgumentList.Add(strArg);
            }
            objInfo.Environment["QUATEFEN_HOME"] = Path.Combine(strDir, "home");
            using (Process objProcess = Process.Start(objInfo))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // stall the child.
                string strOutput = objProcess.StandardOutput.ReadToEnd();
                objProcess.WaitForExit();
                // Trim drops the trailing newline; an empty result means nothing was printed, as
                // after a successful -gkey.
                return strOutput.Trim();
            }
        }

        [Fact]
        public void GkeyThenEncryptAndRecipientDecryptRoundTrips()
        {
            byte[] arrData = { 0, 1, 2, 250, 13, 10 };
            File.WriteAllBytes(Path.Combine(strDir, "doc.bin"), arrData);
            // With no keys yet, encryption stops at the owner, because the owner is put first in
            // the address list.
            Assert.Equal("No key for ann@x.org.", Run("-e", "ann@x.org", "bob@y.org", "doc.bin"));
            Assert.Equal("", Run("-gkey", "ann", "ann@x.org,bob@y.org"));
            Assert.Equal("doc.bin.gxk created succesfully.", Run("-e", "ann@x.org", "bob@y.org", "doc.bin"));
            Assert.Equal("doc.bin.gxk decrypted as out.bin successfully.", Run("-d", "bob@y.org", "pw", "doc.bin.gxk", "out.bin"));
            Assert.Equal(arrData, File.ReadAllBytes(Path.Combine(strDir, "out.bin")));
        }

        [Fact]
        public void DecryptRefusesUnlistedIdentityAndNotifiesOwner()
        {
            string strSource = Path.Combine(strDir, "doc.txt");
            File.WriteAllText(strSource, "secret");
            // Commas, semicolons and spaces are all accepted here, and all three addresses get
            // keys, including eve, who is then left out of the recipients.
            Run("-gkey", "team", "ann@x.org, bob@y.org; eve@z.org");
            Run("-e", "ann@x.org", "bob@y.org", "doc.txt");
            File.Delete(strSource);
            // eve holds a key but is not listed in the file, so decrypt refuses it and writes no
            // output.
            Assert.Equal("Access denied: eve@z.org may not open doc.txt.gxk.", Run("-d", "eve@z.org", "pw", "doc.txt.gxk"));
            Assert.False(File.Exists(strSource));
            // The empty destination writes the file beside the .gxk, under the name stored at
            // encryption, and "true" turns on the owner notice.
            Assert.Equal("doc.txt.gxk decrypted as doc.txt successfully.", Run("-d", "bob@y.org", "pw", "doc.txt.gxk", "", "true"));
            Assert.Equal("secret", File.ReadAllText(strSource));
            // The notice names the owner (the first -e argument), the reader and the encrypted
            // file.
            Assert.Contains("to ann@x.org: bob@y.org opened doc.txt.gxk", File.ReadAllText(Path.Combine(strDir, "home", "notifications.txt")));
        }

        [Theory]
        [InlineData("Insufficient arguments.")]
        [InlineData("Invalid command.", "-x")]
        [InlineData("Insufficient arguments.", "-gkey", "ann")]
        [InlineData("Insufficient arguments.\r\nUsage: RennoTra -e", "-e", "ann@x.org", "bob@y.org")]
        [InlineData("Insufficient arguments.\r\nUsage: RennoTra -d", "-d", "bob@y.org", "pw")]
        [InlineData("No e-mail address given.", "-gkey", "ann", " ; ")]
        [InlineData("File not found: none.txt", "-e", "ann@x.org", "bob@y.org", "none.txt")]
        public void PrintsTheReason(string strExpected, params string[] args)
        {
            // StartsWith lets usage text follow the expected reason.
            Assert.StartsWith(strExpected, Run(args));
        }
    }
}
