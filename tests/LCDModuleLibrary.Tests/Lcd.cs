namespace LCDModuleLibrary.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    // What a user of the library sees: the dialogs, answered while the code under test waits on
    // them, and the bytes the LCD took, read off the port driver stand-in's trace.
    internal static class Lcd
    {
        private static readonly string tracePath = Environment.GetEnvironmentVariable("SCIO_TRACE");

        public static T Answering<T>(Action<Form> answer, Func<T> run)
        {
            EventHandler idle = delegate
            {
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    if (form.Visible)
                        answer(form);
                }
            };
            Application.Idle += idle;
            try
            {
                return run();
            }
            finally
            {
                Application.Idle -= idle;
            }
        }

        public static void Press(Form form, string text)
        {
            form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        // A new LCDModule, its trial dialog answered with Try.
        public static LCDModule Create(LCDModule.Lines lines)
        {
            return Answering(f => Press(f, "Try"), () => new LCDModule("Tester", "WRONGCODE", LCDModule.Ports.LPT1, lines));
        }

        public static void ClearTrace()
        {
            File.WriteAllText(tracePath, "");
        }

        // Each byte the LCD took, "I" for an instruction and "D" for data, e.g. "I80 D41": the
        // data port's byte when pin 1 (control bit 0, logical = raw ^ 0x0B) falls from Hi to Lo;
        // pin 16 (control bit 2) tells which.
        public static string Taken()
        {
            List<string> taken = new List<string>();
            int data = 0;
            int control = 0;
            foreach (string line in File.ReadAllLines(tracePath))
            {
                string[] parts = line.Split(' ');
                int value = Convert.ToInt32(parts[1], 16);
                if (Convert.ToInt32(parts[0], 16) == (int)LCDModule.Ports.LPT1)
                {
                    data = value;
                    continue;
                }
                value ^= 0x0b;
                if ((control & 0x01) != 0 && (value & 0x01) == 0)
                    taken.Add(((value & 0x04) != 0 ? "D" : "I") + data.ToString("X2"));
                control = value;
            }
            return string.Join(" ", taken);
        }
    }
}
