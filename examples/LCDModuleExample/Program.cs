/*
 * Opens an LCD on LPT1 with the user name and registration code taken from the first two
 * arguments, writes two rows of text, defines custom character 00 as a box and shows it, then
 * closes the port.
 */
namespace LCDModuleExample
{
    using LCDModuleLibrary;

    public class Program
    {
        // Usage: LCDModuleExample.exe USERNAME REGCODE
        public static void Main(string[] args)
        {
            // Fewer than two arguments makes args throw here; Open has to come before any write.
            LCDModule lcdModule = new LCDModule(args[0], args[1], LCDModule.Ports.LPT1, LCDModule.Lines.TwoLines);
            lcdModule.Open();
            lcdModule.WriteString(LCDModule.Rows.Row01, 0, "Hello, LCD!");
            lcdModule.WriteString(LCDModule.Rows.Row02, 0, "Custom:");

            // A box: the outer dots of the 5x8 matrix set.
            CharacterFont font = new CharacterFont();
            for (int i = 0; i < 5; i++)
            {
                font.SetValue(i, 0, true);
                font.SetValue(i, 7, true);
            }
            for (int j = 0; j < 8; j++)
            {
                font.SetValue(0, j, true);
                font.SetValue(4, j, true);
            }
            lcdModule.SetFont(LCDModule.FontCharacterCodes.Character00, font);
            // "Custom:" fills columns 0 to 6, so the box lands after one blank column.
            lcdModule.WriteChar(LCDModule.Rows.Row02, 8, (byte)LCDModule.FontCharacterCodes.Character00);
            lcdModule.Close();
        }
    }
}
