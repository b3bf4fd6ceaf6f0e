/*
 * Drives LCDModule end to end and checks the bytes the LCD took, as Lcd.Taken decodes them from
 * the port trace after Lcd.ClearTrace drops earlier bytes. Construction shows the trial dialog,
 * which is answered with Try. Opened wraps open, clear, drive and close so each test sees only its
 * own bytes. Other tests cover port claiming, writes before Open and pin-change events reached by
 * reflection.
 */
namespace LCDModuleLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    public class LCDModuleTests
    {
        [Fact]
        public void TrialDialogComesFirstThenWritesReachTheLcd()
        {
            string shown = null;
            LCDModule lcdModule = Lcd.Answering(f =>
            {
                // The dialog is answered inside the constructor, so the label text is captured
                // before the module exists.
                shown = f.Controls.OfType<Label>().Single().Text;
                Lcd.Press(f, "Try");
            }, () => new LCDModule("Tester", "WRONGCODE", LCDModule.Ports.LPT1, LCDModule.Lines.TwoLines));
            Assert.Equal("LCDModuleLibrary\nTrial: 0 of 14 days used.", shown);
            lcdModule.Open();
            try
            {
                Lcd.ClearTrace();
                lcdModule.WriteString(LCDModule.Rows.Row01, 2, "Hi");
                // The DDRAM address 0x80 | 2 selects column 2 of row 1, then 'H' (0x48) and 'i'
                // (0x69) follow as data.
                Assert.Equal("I82 D48 D69", Lcd.Taken());
            }
            finally
            {
                lcdModule.Close();
            }
        }

        [Theory]
        [InlineData(LCDModule.Lines.OneLine, "I30")]
        [InlineData(LCDModule.Lines.TwoLines, "I38")]
        public void OpenSendsTheStartUpSequence(LCDModule.Lines lines, string functionSet)
        {
            LCDModule lcdModule = Lcd.Create(lines);
            // Opened once before, so the port's lines are where the module leaves them.
            lcdModule.Open();
            lcdModule.Close();
            Lcd.ClearTrace();
            // The traced Open sends clear, home, entry mode, display on, the function set for the
            // line count, then for each of the eight CGRAM characters the address 0x40 + code * 8
            // and eight zero rows.
            lcdModule.Open();
            lcdModule.Close();
            string blankFonts = string.Concat(Enumerable.Range(0, 8).Select(code => " I" + (0x40 + code * 8).ToString("X2") + string.Concat(Enumerable.Repeat(" D00", 8))));
            Assert.Equal("I01 I02 I06 I06 I0C I0C I0C " + functionSet + blankFonts, Lcd.Taken());
        }

        [Fact]
        public void PortIsClaimedUntilClosed()
        {
            LCDModule first = Lcd.Create(LCDModule.Lines.TwoLines);
            LCDModule second = Lcd.Create(LCDModule.Lines.TwoLines);
            first.Open();
            try
            {
                // While the first module holds LPT1, a second Open throws and leaves the second
                // module unopened; Close releases the port for it.
                Assert.Throws<LPTPortAlreadyInUseException>(() => second.Open());
                Assert.False(second.IsOpened);
            }
            finally
            {
                first.Close();
            }
            Assert.False(first.IsOpened);
            second.Open();
            Assert.True(second.IsOpened);
            second.Close();
        }

        [DllImport("scio.dll")]
        private static extern void Out32(short portAddress, short value);

        [Fact]
        public void PollingReportsOnlyPinsThatChangeWithTheirPort()
        {
            LCDModule lcdModule = Lcd.Answering(f => Lcd.Press(f, "Try"), () => new LCDModule("Tester", "WRONGCODE", LCDModule.Ports.LPT2, LCDModule.Lines.TwoLines));
            lcdModule.Open();
            // The port's pin events are not public: subscribed and switched on by reflection.
            object parallelPort = typeof(LCDModule).GetField("parallelPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lcdModule);
            List<string> changes = new List<string>();
            // Each event is recorded as its argument's public field values joined by spaces, e.g.
            // "LPT2 Pin10 Hi"; the same lock is taken where the list is read.
            Action<object, EventArgs> record = (sender, e) => { lock (changes) changes.Add(string.Join(" ", e.GetType().GetFields().Select(field => field.GetValue(e)))); };
            EventInfo pinStateChanged = parallelPort.GetType().GetEvent("PinStateChanged");
            pinStateChanged.AddEventHandler(parallelPort, Delegate.CreateDelegate(pinStateChanged.EventHandlerType, record.Target, record.Method));
            PropertyInfo raiseEvents = parallelPort.GetType().GetProperty("RaiseEvents");
            try
            {
                // Pins 10, 12, 13 and 15 are Lo from the start; then pin 10 (status bit 6) goes Hi.
                raiseEvents.SetValue(parallelPort, true);
                // Sets bit 6 (0x40); the finally block writes 0x00 back so later runs start from
                // the same levels.
                Out32(0x279, 0x40);
                // Gives polling time to see the change before events are switched off; only pin 10
                // may be reported, since the other pins keep their level.
                Thread.Sleep(200);
                raiseEvents.SetValue(parallelPort, false);
                lock (changes)
                    Assert.Equal(new[] { "LPT2 Pin10 Hi" }, changes);
            }
            finally
            {
                Out32(0x279, 0x00);
                lcdModule.Close();
            }
        }

        [Fact]
        public void DrivingTheLcdBeforeOpenThrows()
        {
            LCDModule lcdModule = Lcd.Create(LCDModule.Lines.TwoLines);
            Assert.Throws<LPTPortNotOpenedException>(() => lcdModule.WriteString(LCDModule.Rows.Row01, 0, "A"));
        }

        [Fact]
        public void InstructionKeepsTheOtherBitsOfItsGroup()
        {
            // Each instruction changes only its own bits: from display 0x0C, CursorOn gives 0x0E,
            // BlinkingOn 0x0F, and DisplayOff 0x0B with cursor and blink kept. DisplayShift 0x18
            // becomes 0x1C on ShiftRight, and entry mode 0x06 becomes 0x07 with display shift,
            // then 0x05 on decrement.
            Assert.Equal("I0E I0F I0B I18 I1C I07 I05 I01 I02", Opened(LCDModule.Lines.TwoLines, lcdModule =>
            {
                lcdModule.Instruction(LCDModule.Instructions.CursorOn);
                lcdModule.Instruction(LCDModule.Instructions.BlinkingOn);
                lcdModule.Instruction(LCDModule.Instructions.DisplayOff);
                lcdModule.Instruction(LCDModule.Instructions.DisplayShift);
                lcdModule.Instruction(LCDModule.Instructions.ShiftRight);
                lcdModule.Instruction(LCDModule.Instructions.AccompaniesDisplayShift);
                lcdModule.Instruction(LCDModule.Instructions.DDRAMCounterDecrement);
                lcdModule.Instruction(LCDModule.Instructions.ClearScreen);
                lcdModule.Instruction(LCDModule.Instructions.ReturnHome);
            }));
        }

        [Fact]
        public void WritesOnTwoLinesSetTheRowAddressAndClipAtColumn39()
        {
            // Row 2 adds 0x40 to the address, so column 3 gives 0xC3. A char sends its low byte,
            // so U+0142 goes out as 0x42. From column 38 only two bytes fit, and column 40 or -1
            // sends nothing.
            Assert.Equal("IC3 D41 IA7 D42 IC1 D07 IA6 D41 D42 IE6 D00 DFF", Opened(LCDModule.Lines.TwoLines, lcdModule =>
            {
                lcdModule.WriteChar(LCDModule.Rows.Row02, 3, 'A');
                lcdModule.WriteChar(LCDModule.Rows.Row01, 39, '\u0142');
                lcdModule.WriteChar(LCDModule.Rows.Row02, 1, (byte)0x07);
                lcdModule.WriteString(LCDModule.Rows.Row01, 38, "ABCD");
                lcdModule.WriteString(LCDModule.Rows.Row02, 38, new byte[] { 0x00, 0xFF, 0x01 });
                lcdModule.WriteChar(LCDModule.Rows.Row01, 40, 'X');
                lcdModule.WriteChar(LCDModule.Rows.Row02, -1, (byte)0x01);
                lcdModule.WriteString(LCDModule.Rows.Row01, 40, "X");
                lcdModule.WriteString(LCDModule.Rows.Row02, -1, new byte[] { 0x01 });
            }));
        }

        [Fact]
        public void WritesOnOneLineIgnoreRow02AndClipAtColumn39()
        {
            // With one line every Row02 write is dropped, so only the Row01 pass appears: 0x80 + 5
            // = 0x85, and at column 39 only the first byte of each string is sent.
            Assert.Equal("I85 D41 I86 D07 IA7 D42 IA7 D01", Opened(LCDModule.Lines.OneLine, lcdModule =>
            {
                foreach (LCDModule.Rows row in new[] { LCDModule.Rows.Row02, LCDModule.Rows.Row01 })
                {
                    lcdModule.WriteChar(row, 5, 'A');
                    lcdModule.WriteChar(row, 6, (byte)0x07);
                    lcdModule.WriteString(row, 39, "BC");
                    lcdModule.WriteString(row, 39, new byte[] { 0x01, 0x02 });
                }
            }));
        }

        [Fact]
        public void SetFontSendsTheCGRAMAddressAndTheRows()
        {
            CharacterFont font = new CharacterFont();
            for (int i = 0; i < 5; i++)
            {
                font.SetValue(i, i, true);
                font.SetValue(i, 7, true);
            }
            font.SetValue(0, 5, true);
            font.SetValue(4, 5, true);
            // Character03's CGRAM address is 0x40 + 3 * 8 = 0x58. Each row becomes one byte with x
            // = 0 in bit 4. The diagonal gives 0x10 down to 0x01, row 5 with dots at x 0 and 4
            // gives 0x11, and the full row 7 gives 0x1F.
            Assert.Equal("I58 D10 D08 D04 D02 D01 D11 D00 D1F", Opened(LCDModule.Lines.TwoLines, lcdModule => lcdModule.SetFont(LCDModule.FontCharacterCodes.Character03, font)));
        }

        // What the LCD took while drive ran on an opened LCDModule.
        private static string Opened(LCDModule.Lines lines, Action<LCDModule> drive)
        {
            LCDModule lcdModule = Lcd.Create(lines);
            lcdModule.Open();
            try
            {
                // Clearing after Open drops the start-up bytes, and the finally closes the port
                // even if drive throws.
                Lcd.ClearTrace();
                drive(lcdModule);
                return Lcd.Taken();
            }
            finally
            {
                lcdModule.Close();
            }
        }
    }
}
