/*
 * Exercises RegistrationCore and its dialog through PassOrExit, answered by Lcd.Answering: closing
 * the dialog, Buy with and without order information, and trial expiry, where the start date is
 * written into the registry under trialKey as a GUID-form string. Core builds a core for a 14-day
 * trial with an invalid code, and Pad writes a minimal pad XML holding a given order URL.
 */
namespace LCDModuleLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Registration;
    using Xunit;

    public class RegistrationTests
    {
        private static readonly string trialKey = "Interface\\" + RegistrationCore.StringToGuidString("LCDModuleLibrary");

        private static RegistrationCore Core(string padURL)
        {
            return new RegistrationCore("LCDModuleLibrary", "Tester", "WRONGCODE", 14, padURL);
        }

        private static string Pad(string orderURL)
        {
            string padPath = Path.GetFullPath("pad.xml");
            File.WriteAllText(padPath, "<XML_DIZ_INFO><Web_Info><Application_URLs><Application_Order_URL>" + orderURL
                                       + "</Application_Order_URL></Application_URLs></Web_Info></XML_DIZ_INFO>");
            return padPath;
        }

        // Buy on the first dialog, then closes each window that follows; returns their titles.
        private static List<string> BuyThenClose(RegistrationCore core)
        {
            List<string> shown = new List<string>();
            // After Buy the dialog comes back, and closing it ends PassOrExit with Exit; any
            // warning shown in between is closed too.
            RegistrationCore.SelectorStates state = Lcd.Answering(f =>
            {
                shown.Add(f.Text);
                if (shown.Count == 1)
                    Lcd.Press(f, "Buy");
                else
                    f.Close();
            }, () => core.PassOrExit());
            Assert.Equal(RegistrationCore.SelectorStates.Exit, state);
            return shown;
        }

        [Fact]
        public void ClosingTheDialogExitsAndTheLCDModuleAsksAgain()
        {
            Assert.Equal(RegistrationCore.SelectorStates.Exit, Lcd.Answering(f => f.Close(), () => Core("").PassOrExit()));

            int shown = 0;
            Lcd.Answering(f =>
            {
                // The LCDModule constructor shows the dialog again after it is closed, so the
                // second showing is answered with Try.
                if (shown++ == 0)
                    f.Close();
                else
                    Lcd.Press(f, "Try");
            }, () => new LCDModule("Tester", "WRONGCODE", LCDModule.Ports.LPT1, LCDModule.Lines.TwoLines));
            Assert.Equal(2, shown);
        }

        [Fact]
        public void TrialExpiresForGoodWhenTheDaysUsedReachTheTrialPeriod()
        {
            Func<int, bool> tryOfferedAfter = days =>
            {
                // The trial start is stored as a GUID string made from the date the given number
                // of days before today.
                Registry.ClassesRoot.CreateSubKey(trialKey + "\\ProxyStubClsid").SetValue("ClassID", RegistrationCore.DateToGuidString(DateTime.Today.AddDays(-days)));
                bool tryOffered = true;
                Lcd.Answering(f =>
                {
                    tryOffered = f.Controls.OfType<Button>().Single(b => b.Text == "Try").Enabled;
                    f.Close();
                }, () => Core("").PassOrExit());
                return tryOffered;
            };
            try
            {
                // Try is offered with 13 days used and not with 14; once expired it stays off even
                // after the stored start is reset to today.
                Assert.True(tryOfferedAfter(13));
                Assert.False(tryOfferedAfter(14));
                Assert.False(tryOfferedAfter(0));
            }
            finally
            {
                // Both keys are removed so later runs start a fresh trial; passing false means a
                // missing key is not an error.
                Registry.ClassesRoot.DeleteSubKey(trialKey + "\\ProxyStubClsid", false);
                Registry.ClassesRoot.DeleteSubKey(trialKey + "\\ProxyStubClsid32", false);
            }
        }

        [Fact]
        public void StoredDateReadsBack()
        {
            DateTime date = new DateTime(2031, 12, 9);
            Assert.Equal(date, RegistrationCore.GuidStringToDate(RegistrationCore.DateToGuidString(date)));
        }

        [Fact]
        public void OrderURLIsReadFromThePad()
        {
            Assert.Equal("https://localhost/order", Core("").GetOrderInfo(Pad("https://localhost/order")));
        }

        [Fact]
        public void BuyWithoutOrderInfoWarnsAndShowsTheDialogAgain()
        {
            // A pad path with no file behind it: Buy shows a Warning window and then the dialog
            // again.
            List<string> shown = BuyThenClose(Core(Path.GetFullPath("no-pad.xml")));
            Assert.Equal(new[] { "LCDModuleLibrary", "Warning", "LCDModuleLibrary" }, shown);
        }

        [Fact]
        public void BuyOpensNoOrderURLThatIsNotHttp()
        {
            // Process.Start would throw here for any URL that it were handed.
            List<string> shown = BuyThenClose(Core(Pad("ftp://localhost/order")));
            // No warning appears for the ftp URL; the dialog simply comes back.
            Assert.Equal(new[] { "LCDModuleLibrary", "LCDModuleLibrary" }, shown);
        }
    }
}
