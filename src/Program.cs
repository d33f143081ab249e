/*
 * Command-line entry point that picks one of three operations from the first argument, checks the
 * argument count for it, and hands the remaining arguments to a static helper. Each helper creates
 * its own QuatefenWrapper and goes on only when the wrapper's LastError is empty after
 * construction. It then calls the matching wrapper method and prints either a success message or
 * LastError. Exceptions thrown inside a helper are caught and printed there, so Main never sees
 * them.
 */
using System;
using System.Security;
using QuatefenAPI;


namespace RennoTra
{
    class Program
    {
        static void Main(string[] args)
        {
            string strOption = null;

            // With no arguments there is no option to switch on, so the program prints an error
            // and exits before args[0] is read.
            if (args.Length == 0)
            {
                Console.WriteLine("Insufficient arguments.");
                return;
            }

            strOption = args[0];

            switch (strOption)
            {
                case "-gkey":
                    // Key generation needs exactly the option plus two values; for example "-gkey
                    // a b" has length 3, while a fourth argument is rejected rather than ignored.
                    if (args.Length != 3)
                    {
                        Console.WriteLine("Insufficient arguments.");
                        return;
                    }
                    GenKey(args[1], args[2]);
                    break;
                case "-e"://Usage: RennoTra -e ownerEmail recipientEmailList sourceFile destinationFile
                    if (args.Length < 4)
                    {
                        Console.WriteLine("Insufficient arguments.\r\nUsage: RennoTra -e <Owner emailid> <recipient email list> <source path> <destination file path>");
                        return;
                    }
                    string destinationFile ="";
                    // The destination is optional: with exactly four arguments it stays empty, and
                    // the empty string is passed to the wrapper as is.
                    if (args.Length > 4)
                    {
                        destinationFile = args[4];
                    }
                    encrypt(args[1], args[2], args[3], destinationFile);
                    break;
                case "-d":
                    if (args.Length < 4)
                    {
                        Console.WriteLine("Insufficient arguments.\r\nUsage: RennoTra -d <Identity emailid> <password> <gxk path> <destination file> <notify(true|false)>");
                        return;
                    }
                    // The protected input file, which decrypt receives as fileName; the optional
                    // output path is args[4].
                    string strGxkFile = args[3];
                    bool bNotify = false;
                    // Notification defaults to false and is parsed only when a sixth argument
                    // exists.
                    if(args.Length >= 6)
                    {
                        try
                        {
                            // Convert.ToBoolean accepts "true" or "false" in any letter case; any
                            // other text throws FormatException, which is swallowed so bNotify
                            // stays false.
                            bNotify = Convert.ToBoolean(args[5]);
                        }
                        catch (Exception)
                        { }
                    }
                    string strDest = "";
                    // With five or more arguments args[4] becomes the output path; otherwise an
                    // empty string is passed, matching decrypt's own default.
                    if(args.Length >= 5)
                    {
                        strDest = args[4];
                    }
                    decrypt(args[1], args[2], strGxkFile, strDest, bNotify);
                    break;
                // Any first argument other than the three exact, case-sensitive options lands
                // here.
                default:
                    Console.WriteLine("Invalid command.");
                    break;
            }
        }

        /// <summary>
        /// Reads a line from the console without echoing it, printing an asterisk for each kept key
        /// and stopping at Enter, which is not stored.
        /// </summary>
        private static string ReadPassword()
        {
            //http://stackoverflow.com/questions/3404421/password-masking-console-application
            string pass = "";
            ConsoleKeyInfo key = Console.ReadKey(true);
            while (key.Key != ConsoleKey.Enter)
            {
                // Every key other than Backspace, including arrows and other control keys, appends
                // its KeyChar to the buffer.
                if (key.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    pass += key.KeyChar;
                }
                else
                    if (key.Key == ConsoleKey.Backspace && !string.IsNullOrEmpty(pass))
                    {
                        pass = pass.Substring(0, (pass.Length - 1));
                        int pos = Console.CursorLeft;
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                        Console.Write(" ");
                        Console.SetCursorPosition(pos - 1, Console.CursorTop);
                    }
                key = Console.ReadKey(true);
            } 
            Console.WriteLine();
            return pass;
        }
    
        /// <summary>
        /// Passes both values straight to the wrapper's GenKey and prints LastError only when
        /// construction reports an error or GenKey returns false; on success nothing is printed.
        /// </summary>
        public static void GenKey(string userName, string emailList)
        {
            try
            {

                QuatefenWrapper objQuatefenWrapper = new QuatefenWrapper();

                if (objQuatefenWrapper.LastError.Length == 0)
                {
                    bool bRet = objQuatefenWrapper.GenKey(userName, emailList);

                    if (!bRet)
                    {
                        Console.WriteLine(objQuatefenWrapper.LastError);
                        return;
                    }
                }
                else
                {
                    Console.WriteLine(objQuatefenWrapper.LastError);
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The return value is false only when an exception is caught here; the other outcomes are
        /// reported through console output alone.
        /// </summary>
        public static bool encrypt(string owner, string emailList, string fileName, string strDestinationFile)
        {
            bool bRet = true;
            try
            {
                QuatefenWrapper objQuatefenWrapper = new QuatefenWrapper();
                if (objQuatefenWrapper.LastError.Length == 0)
                {
                    string result = objQuatefenWrapper.encrypt(owner, emailList, fileName, strDestinationFile);

                    // A null or empty path from the wrapper is treated as failure and LastError is
                    // printed; a non-empty one is printed as the created file.
                    if (string.IsNullOrEmpty(result))
                    {
                        Console.WriteLine(objQuatefenWrapper.LastError);
                    }
                    else
                    {
                        Console.WriteLine(result + " created succesfully.");
                    }
                }
                else
                {
                    Console.WriteLine(objQuatefenWrapper.LastError);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Returns false when the wrapper yields a null or empty path or when an exception is
        /// caught; a non-empty result is the output path and is printed next to the input name.
        /// </summary>
        public static bool decrypt(string identity, string password, string fileName, string strDestination = "", bool bNotify = false)
        {
            bool bRet = true;
            try
            {
                QuatefenWrapper objQuatefenWrapper = new QuatefenWrapper();

                if (objQuatefenWrapper.LastError.Length == 0)
                {
                    string strResult = objQuatefenWrapper.decrypt(identity, password, fileName, strDestination,bNotify);
                    if (string.IsNullOrEmpty(strResult))
                    {
                        Console.WriteLine(objQuatefenWrapper.LastError);
                        bRet = false;
                    }
                    else
                    {
                        Console.WriteLine(fileName + " decrypted as " + strResult + " successfully.");
                    }
                }
                else
                {
                    Console.WriteLine(objQuatefenWrapper.LastError);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                bRet = false;
            }
            return bRet;
        }
    }
}
