/*
 * Decides at start-up whether a program may run, using markers kept under
 * HKEY_CLASSES_ROOT\Interface\{GUID-shaped name derived from the program name}. The constructor
 * writes a TypeLib marker when the registration code matches Encoder(programName + userName).
 * ProxyStubClsid records the first-use date. ProxyStubClsid32 records a permanent expired flag.
 * PassOrExit re-reads these keys in a loop and shows TryBuyForm until the user tries, exits, or
 * the registered marker appears.
 */
namespace Registration
{
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    public class RegistrationCore
    {
        /// <summary>
        /// Address of an XML document whose first Application_Order_URL element gives the page
        /// opened for Buy.
        /// </summary>
        private string padURL;
        private string programName;
        private TryBuyForm tryBuyForm;
        private int trialPeriodInDays;

        public RegistrationCore(string programName, string userName, string regCode, int trialPeriodInDays, string padURL)
        {
            this.programName = programName;
            this.trialPeriodInDays = trialPeriodInDays;
            this.padURL = padURL;
            // The code must equal the Encoder output for the program name joined to the user name.
            // A mismatch writes nothing and raises no error, and an existing TypeLib key is left
            // as it is.
            if (regCode == Encoder(programName + userName))
            {
                RegistryKey key = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(programName) + "\\TypeLib");
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(programName) + "\\TypeLib");
                    key.SetValue("ClassID", StringToGuidString("Registered"));
                }
            }
        }

        /// <summary>
        /// Reverses DateToGuidString by reading fixed hex fields of the braced GUID text.
        /// Characters 15 to 18 hold Year + 14664 (0x3948), 20 to 21 hold Day + 0x1b, and 22 to 23
        /// hold Month + 0x3a. For example, a day of 5 is stored as "20", and 0x20 - 0x1b gives back
        /// 5.
        /// </summary>
        public static DateTime GuidStringToDate(string dateString)
        {
            int year = int.Parse(dateString.Substring(15, 4), NumberStyles.HexNumber) - 14664;
            int day = int.Parse(dateString.Substring(20, 2), NumberStyles.HexNumber) - 0x1b;
            int month = int.Parse(dateString.Substring(0x16, 2), NumberStyles.HexNumber) - 0x3a;
            return new DateTime(year, month, day);
        }

        public string GetOrderInfo(string padURL)
        {
            string innerText = "";
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver and DTDs ignored, the document is loaded without fetching
                // external entities or DTDs.
                document.XmlResolver = null;
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader reader = XmlReader.Create(padURL, settings))
                {
                    document.Load(reader);
                }
                // Only the first matching element is used. A missing element, a network error or a
                // parse error all fall into the empty catch, and the method returns an empty
                // string, which PassOrExit reports as a connection problem.
                XmlNodeList elementsByTagName = document.GetElementsByTagName("Application_Order_URL");
                innerText = elementsByTagName[0].InnerText;
            }
            catch
            {
            }
            return innerText;
        }

        private int GetSoftwareUseTimeInDays()
        {
            // The first call stores today's date and so returns 0. Later calls return the whole
            // days since then; if the date was stored 10 days ago, the result is 10, and it goes
            // negative if the clock is set back.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(this.programName) + "\\ProxyStubClsid");
            if (key == null)
            {
                key = Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(this.programName) + "\\ProxyStubClsid");
                key.SetValue("ClassID", DateToGuidString(DateTime.Today));
            }
            // The stored value must keep the exact DateToGuidString layout, or the Substring or
            // hex parse here throws.
            DateTime time = GuidStringToDate((string) key.GetValue("ClassID"));
            return DateTime.Today.Subtract(time).Days;
        }

        private RegistrationStates GetCurrentRegistrationState()
        {
            RegistrationStates states = RegistrationStates.UnregisteredTrialNotExpired;
            // Registration is checked first, so a registered copy returns before the trial keys
            // are read or created.
            if (this.IsRegistered())
            {
                return RegistrationStates.Registered;
            }
            if (this.IsTrialPeriodExpired())
            {
                states = RegistrationStates.UnregisteredTrialExpired;
            }
            return states;
        }

        private bool IsRegistered()
        {
            bool flag = false;
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(this.programName) + "\\TypeLib");
            if ((key != null) && (((string) key.GetValue("ClassID")) == StringToGuidString("Registered")))
            {
                flag = true;
            }
            return flag;
        }

        private bool IsTrialPeriodExpired()
        {
            bool flag = false;
            // Computed first because it also creates the first-use key. The test is inclusive:
            // with a 30-day trial, day 30 already counts as expired.
            bool flag2 = this.GetSoftwareUseTimeInDays() >= this.trialPeriodInDays;
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("Interface\\" + StringToGuidString(this.programName) + "\\ProxyStubClsid32");
            // The flag is written only once the days run out and only if it is not already there.
            // After that it alone decides expiry, so later changes to the date key or to
            // trialPeriodInDays do not clear it.
            if ((key == null) && flag2)
            {
                key = Registry.ClassesRoot.CreateSubKey("Interface\\" + StringToGuidString(this.programName) + "\\ProxyStubClsid32");
                key.SetValue("ClassID", StringToGuidString("Expired"));
            }
            if ((key != null) && (((string) key.GetValue("ClassID")) == StringToGuidString("Expired")))
            {
                flag = true;
            }
            return flag;
        }

        public SelectorStates PassOrExit()
        {
            // The state is re-read from the registry on every pass, and the loop returns Pass as
            // soon as the registered marker is present.
            while (this.GetCurrentRegistrationState() != RegistrationStates.Registered)
            {
                // One dialog is kept across passes and rebuilt only after it has been disposed;
                // Clear runs before every show.
                if ((this.tryBuyForm == null) || this.tryBuyForm.IsDisposed)
                {
                    this.tryBuyForm = new TryBuyForm(this.programName, this.trialPeriodInDays, this.GetSoftwareUseTimeInDays(), this.GetCurrentRegistrationState());
                }
                this.tryBuyForm.Clear();
                this.tryBuyForm.ShowDialog();
                switch (this.tryBuyForm.Button)
                {
                    // None maps to Exit and Try maps to Pass. Buy falls through to another pass of
                    // the loop, which shows the dialog again.
                    case TryBuyForm.Buttons.None:
                        return SelectorStates.Exit;

                    case TryBuyForm.Buttons.Try:
                        return SelectorStates.Pass;

                    case TryBuyForm.Buttons.Buy:
                    {
                        string orderInfo = this.GetOrderInfo(this.padURL);
                        Uri orderUri;
                        if (orderInfo == "")
                        {
                            MessageBox.Show("Please check the Internet connection!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                        else if (Uri.TryCreate(orderInfo, UriKind.Absolute, out orderUri) && ((orderUri.Scheme == Uri.UriSchemeHttp) || (orderUri.Scheme == Uri.UriSchemeHttps)))
                        {
                            Process.Start(orderInfo);
                        }
                        break;
                    }
                }
            }
            return SelectorStates.Pass;
        }

        /// <summary>
        /// Returns an empty string for empty input. Otherwise it builds a braced, GUID-shaped
        /// string from a fixed first group and the hex codes of the first 12 Encoder characters.
        /// Every character Encoder can append lies between 0x27 and 0x7A, so each one yields
        /// exactly two hex digits, which gives groups of 4, 4, 4 and 12 digits.
        /// </summary>
        public static string StringToGuidString(string theString)
        {
            string str = "";
            if (theString.Length > 0)
            {
                // Fewer than 12 characters from Encoder would make the indexing below throw
                // IndexOutOfRangeException.
                string str2 = Encoder(theString);
                str = "{";
                str = str + "2C17ED8F";
                str = str + "-";
                str = str + ((byte) str2[0]).ToString("X");
                str = str + ((byte) str2[1]).ToString("X");
                str = str + "-";
                str = str + ((byte) str2[2]).ToString("X");
                str = str + ((byte) str2[3]).ToString("X");
                str = str + "-";
                str = str + ((byte) str2[4]).ToString("X");
                str = str + ((byte) str2[5]).ToString("X");
                str = str + "-";
                str = str + ((byte) str2[6]).ToString("X");
                str = str + ((byte) str2[7]).ToString("X");
                str = str + ((byte) str2[8]).ToString("X");
                str = str + ((byte) str2[9]).ToString("X");
                str = str + ((byte) str2[10]).ToString("X");
                str = str + ((byte) str2[11]).ToString("X");
                str = str + "}";
            }
            return str;
        }

        /// <summary>
        /// Folds every input character into 12 integer accumulators by XOR with table entries
        /// chosen by the character code and by the position mod 256. Each accumulator is then
        /// mapped to one output character, so non-empty input yields up to 12 characters and empty
        /// input yields an empty string.
        /// </summary>
        public static string Encoder(string str)
        {
            // placeholder key tables
            int[] numArray = new int[0x100];
            int[] numArray2 = new int[12];
            int[] numArray3 = new int[12];
            string str2 = "";
            StringBuilder builder = new StringBuilder();
            if (str.Length > 0)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    for (int j = 0; j < 12; j++)
                    {
                        numArray3[j] ^= numArray2[j];
                        // Convert.ToByte throws OverflowException for any character above 255.
                        numArray3[j] ^= numArray[Convert.ToByte(str[i])];
                        numArray3[j] ^= numArray[i % 0x100];
                    }
                }
                for (int k = 0; k < 12; k++)
                {
                    // Maps each accumulator to a digit, an uppercase letter or a lowercase letter
                    // by its remainder mod 3. For example, 7 gives 7 % 3 = 1 and then 'A' + 7 % 26
                    // = 'H', and 12 gives remainder 0 and then '0' + 12 % 10 = '2'.
                    switch ((numArray3[k] % 3))
                    {
                        case 0:
                            builder.Append(Convert.ToChar((int) ((numArray3[k] % 10) + 0x30)));
                            break;

                        case 1:
                            builder.Append(Convert.ToChar((int) ((numArray3[k] % 0x1a) + 0x41)));
                            break;

                        case 2:
                            builder.Append(Convert.ToChar((int) ((numArray3[k] % 0x1a) + 0x61)));
                            break;
                    }
                }
            }
            return (str2 = builder.ToString());
        }

        public static string DateToGuidString(DateTime dateTime)
        {
            // Hides the date in the GUID's third group (Year + 0x3948) and in its first two
            // trailing bytes (Day + 0x1b, Month + 0x3a). The other fields are fixed, and
            // GuidStringToDate reads back exactly these positions.
            return ("{" + new Guid(0x2c17ed8f, (short) 0x5150, (short) (dateTime.Year + 0x3948), (byte) (dateTime.Day + 0x1b), (byte) (dateTime.Month + 0x3a), 0x17, 0xb7, 0x52, 0xac, 0x10, 0x72).ToString().ToUpper() + "}");
        }

        /// <summary>
        /// Result of GetCurrentRegistrationState; Registered outranks both trial states.
        /// </summary>
        public enum RegistrationStates
        {
            UnregisteredTrialNotExpired,
            UnregisteredTrialExpired,
            Registered
        }

        /// <summary>
        /// Result of PassOrExit: Pass lets the program continue and Exit asks it to stop.
        /// </summary>
        public enum SelectorStates
        {
            Pass,
            Exit
        }
    }
}
