// Stand-in for the Quatefen protection service and its SDK, which can't be had here.
// The key server is a local folder: QUATEFEN_HOME, else .quatefen in the user's home folder.
// Files are really encrypted with AES. Sign-in is a plain stand-in: any non-empty password is
// accepted. No mail is sent: an owner's notice is a line appended to notifications.txt there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace QuatefenAPI
{
    public class QuatefenWrapper
    {
        private static readonly byte[] arrMagic = "GXK1"u8.ToArray();
        private readonly string strHome;

        public string LastError { get; private set; } = "";

        public QuatefenWrapper()
        {
            strHome = Environment.GetEnvironmentVariable("QUATEFEN_HOME");
            if (string.IsNullOrEmpty(strHome))
            {
                strHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quatefen");
            }
            try
            {
                Directory.CreateDirectory(strHome);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }

        public bool GenKey(string userName, string emailList)
        {
            List<string> lstAddresses = SplitList(emailList);
            if (lstAddresses.Count == 0)
            {
                LastError = "No e-mail address given.";
                return false;
            }
            try
            {
                foreach (string strAddress in lstAddresses)
                {
                    File.WriteAllLines(KeyPath(strAddress), new[] { userName, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public string encrypt(string owner, string emailList, string fileName, string strDestinationFile)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    return Fail("File not found: " + fileName);
                }
                string strOwner = owner.Trim();
                List<string> lstAddresses = SplitList(emailList).Prepend(strOwner).Distinct().ToList();
                byte[] arrContentKey = RandomNumberGenerator.GetBytes(32);
                List<byte[]> lstWrapped = new List<byte[]>();
                foreach (string strAddress in lstAddresses)
                {
                    byte[] arrKey = ReadKey(strAddress);
                    if (arrKey == null)
                    {
                        return Fail("No key for " + strAddress + ".");
                    }
                    lstWrapped.Add(Seal(arrKey, arrContentKey));
                }
                byte[] arrCipher = Seal(arrContentKey, File.ReadAllBytes(fileName));
                string strDest = string.IsNullOrEmpty(strDestinationFile) ? fileName + ".gxk" : strDestinationFile;
                using (BinaryWriter objWriter = new BinaryWriter(File.Create(strDest)))
                {
                    objWriter.Write(arrMagic);
                    objWriter.Write(strOwner);
                    objWriter.Write(lstAddresses.Count);
                    for (int i = 0; i < lstAddresses.Count; i++)
                    {
                        objWriter.Write(lstAddresses[i]);
                        WriteBytes(objWriter, lstWrapped[i]);
                    }
                    objWriter.Write(Path.GetFileName(fileName));
                    WriteBytes(objWriter, arrCipher);
                }
                return strDest;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        public string decrypt(string identity, string password, string fileName, string strDestination, bool bNotify)
        {
            try
            {
                if (string.IsNullOrEmpty(password))
                {
                    return Fail("Sign-in failed: empty password.");
                }
                if (!File.Exists(fileName))
                {
                    return Fail("File not found: " + fileName);
                }
                string strIdentity = identity.Trim();
                string strOwner, strName;
                byte[] arrWrapped = null, arrCipher;
                using (BinaryReader objReader = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (!objReader.ReadBytes(arrMagic.Length).SequenceEqual(arrMagic))
                    {
                        return Fail(fileName + " is not a protected file.");
                    }
                    strOwner = objReader.ReadString();
                    int nCount = objReader.ReadInt32();
                    for (int i = 0; i < nCount; i++)
                    {
                        string strAddress = objReader.ReadString();
                        byte[] arrEntry = ReadBytes(objReader);
                        if (strAddress == strIdentity)
                        {
                            arrWrapped = arrEntry;
                        }
                    }
                    strName = objReader.ReadString();
                    arrCipher = ReadBytes(objReader);
                }
                if (arrWrapped == null)
                {
                    return Fail("Access denied: " + strIdentity + " may not open " + fileName + ".");
                }
                byte[] arrKey = ReadKey(strIdentity);
                if (arrKey == null)
                {
                    return Fail("No key for " + strIdentity + ".");
                }
                byte[] arrData = Open(Open(arrKey, arrWrapped), arrCipher);
                string strDest = string.IsNullOrEmpty(strDestination) ? Path.Combine(Path.GetDirectoryName(fileName), strName) : strDestination;
                File.WriteAllBytes(strDest, arrData);
                if (bNotify)
                {
                    File.AppendAllText(Path.Combine(strHome, "notifications.txt"), $"{DateTime.UtcNow:u} to {strOwner}: {strIdentity} opened {Path.GetFileName(fileName)}{Environment.NewLine}");
                }
                return strDest;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        private string Fail(string strError)
        {
            LastError = strError;
            return null;
        }

        private static List<string> SplitList(string emailList)
        {
            return emailList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private string KeyPath(string strAddress)
        {
            return Path.Combine(strHome, strAddress + ".key");
        }

        private byte[] ReadKey(string strAddress)
        {
            string strPath = KeyPath(strAddress);
            return File.Exists(strPath) ? Convert.FromBase64String(File.ReadAllLines(strPath)[1]) : null;
        }

        private static byte[] Seal(byte[] arrKey, byte[] arrData)
        {
            using (Aes objAes = Aes.Create())
            {
                objAes.Key = arrKey;
                return objAes.IV.Concat(objAes.EncryptCbc(arrData, objAes.IV)).ToArray();
            }
        }

        private static byte[] Open(byte[] arrKey, byte[] arrSealed)
        {
            using (Aes objAes = Aes.Create())
            {
                objAes.Key = arrKey;
                return objAes.DecryptCbc(arrSealed.AsSpan(16), arrSealed.AsSpan(0, 16));
            }
        }

        private static void WriteBytes(BinaryWriter objWriter, byte[] arrData)
        {
            objWriter.Write(arrData.Length);
            objWriter.Write(arrData);
        }

        private static byte[] ReadBytes(BinaryReader objReader)
        {
            return objReader.ReadBytes(objReader.ReadInt32());
        }
    }
}
