/*
 * Drives a character LCD module wired to a PC parallel port by turning display requests into
 * command and data bytes pulsed out through ParallelPort. The constructor loops until a
 * registration check passes and binds to LPT1 or LPT2. Open must come next: it claims the port,
 * switches it to output, sends the start-up commands and loads the eight custom character slots.
 * Every byte goes through DirectInstruction or DirectData, which are told apart by pin 16, and
 * four cached command bytes let one-bit instructions resend their whole group. Public methods lock
 * on the instance, and because C# locks are re-entrant, the nested helper locks never block.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace LCDModuleLibrary
{   
    public partial class LCDModule
    {
        /// <summary>
        /// 連結するパラレルポートの番号
        /// </summary>
        public enum Ports
        {
            /// <summary>
            /// LPT1
            /// </summary>
            LPT1 = 888,
            /// <summary>
            /// LPT2
            /// </summary>
            LPT2 = 632
        };

        /// <summary>
        /// 表示行数
        /// </summary>
        public enum Lines
        {
            /// <summary>
            /// 1行表示
            /// </summary>
            OneLine = 0,
            /// <summary>
            /// 2行表示
            /// </summary>
            TwoLines = 1
        };

        /// <summary>
        /// LCDモジュールを表示する列
        /// </summary>
        public enum Rows
        {
            /// <summary>
            /// 第1行
            /// </summary>
            Row01 = 0,
            /// <summary>
            /// 第2行(1行表示の場合、第2行の表示はできません)
            /// </summary>
            Row02 = 1
        }

        /// <summary>
        /// The port wrapper that every command and data byte goes through; IsOpened and Close
        /// simply forward to it.
        /// </summary>
        private ParallelPort parallelPort;
        /// <summary>
        /// Fixed at construction. It decides whether WriteChar and WriteString accept Row02 and, in
        /// Open, whether the function-set byte gets bit 0x08.
        /// </summary>
        private Lines lines;
        /// <summary>
        /// entryMode to functionSet each hold the last command byte sent for one instruction
        /// group. Instruction changes one bit in place and resends the whole byte, so the group's
        /// other bits keep their earlier setting. For example, displayOnOff starts at 0x08;
        /// DisplayOn makes it 0x0C, and a later CursorOn sends 0x0E with the display still on.
        /// </summary>
        private byte entryMode = 0x04;    // Entry Mode
        /// <summary>
        /// Open leaves this at 0x0C: DisplayOn sets 0x04, and CursorOff and BlinkingOff clear bits
        /// that were already clear.
        /// </summary>
        private byte displayOnOff = 0x08;    // Display On/Off
        /// <summary>
        /// Only DisplayShift, CursorMove, ShiftLeft and ShiftRight change or send this byte; Open
        /// never sends it.
        /// </summary>
        private byte cursorAndDisplayShift = 0x10;    // Cursor and display shift
        /// <summary>
        /// Open sends this byte once, as 0x30 for one line or 0x38 for two; nothing else changes
        /// it.
        /// </summary>
        private byte functionSet = 0x30;    // Function set

        /// <summary>
        /// LCDModuleLibraryで実装している機能
        /// </summary>
        public enum Instructions
        {
            /// <summary>
            /// 表示消去と、DDRAMにアドレス 0 を書きこむ命令です。表示をシフト前の標準表示モードに戻し、DDRAM にアドレ ス 0 を書きこみます。またエントリモードは自動インクリメント (AC<-AC+1) にセットします
            /// </summary>
            ClearScreen,
            /// <summary>
            ///　DDRAM にアドレス  0 を書きこむ命令です。DDRAMの内容は変わらず、カーソルや表示が元の位 置に戻ります
            /// </summary>
            ReturnHome,
            /// <summary>
            /// 画面をシフトしない書き込みを行うときの命令です。
            /// </summary>
            AccompaniesDisplayNoShift,
            /// <summary>
            /// 画面をシフトする書き込みを行うときの命令です。カーソルは常に同じ位置で、文字列が移動し ているように見えます
            /// </summary>
            AccompaniesDisplayShift,
            /// <summary>
            /// アドレスを現在の値から1減らすコマンドです。
            /// </summary>
            DDRAMCounterDecrement,
            /// <summary>
            /// この命令でアドレスを現在の値から1増やします。
            /// </summary>
            DDRAMCounterIncrement,
            /// <summary>
            /// 全表示をオフにします
            /// </summary>
            DisplayOff,
            /// <summary>
            /// 全表示をオンにします
            /// </summary>
            DisplayOn,
            /// <summary>
            /// カーソル表示を消します
            /// </summary>
            CursorOff,
            /// <summary>
            /// カーソル表示を出します
            /// </summary>
            CursorOn,
            /// <summary>
            /// カーソル位置の文字のブリンキングを行わせません
            /// </summary>
            BlinkingOff,
            /// <summary>
            ///　カーソル位置の文字のブリンキングを行わせます
            /// </summary>
            BlinkingOn,
            /// <summary>
            /// データの読み出し/書き込みに伴い、表示位置を一文字分シフトします
            /// </summary>
            DisplayShift,
            /// <summary>
            /// データの読み出し/書き込みに伴い、表示位置はそのままでカーソル位置を移動させます
            /// </summary>
            CursorMove,
            /// <summary>
            /// シフト動作で表示位置を左にシフトします
            /// </summary>
            ShiftLeft,
            /// <summary>
            /// シフト動作で表示位置を右にシフトします
            /// </summary>
            ShiftRight
        };

        /// <summary>
        /// フォントを書き込むLCDの場所
        /// </summary>
        public enum FontCharacterCodes
        {
            /// <summary>
            /// コード00
            /// </summary>
            Character00 = 0,
            /// <summary>
            /// コード01
            /// </summary>
            Character01 = 1,
            /// <summary>
            /// コード02
            /// </summary>
            Character02 = 2,
            /// <summary>
            /// コード03
            /// </summary>
            Character03 = 3,
            /// <summary>
            /// コード04
            /// </summary>
            Character04 = 4,
            /// <summary>
            /// コード05
            /// </summary>
            Character05 = 5,
            /// <summary>
            /// コード06
            /// </summary>
            Character06 = 6,
            /// <summary>
            /// コード07
            /// </summary>
            Character07 = 7
        };

        /// <summary>
        /// LCDModuleLibraryを使い始めるのは、最初にこLCDModuleのインスタンスを作成するところからです。
        /// </summary>
        /// <param name="userName">登録時に使用したユーザ名を入力します。ユーザ名はアルファベットの半角のみを使用してください(大文字と小文字は区別しません)</param>
        /// <param name="regCode">ユーザ登録ウインドウに表示される配列を入力します。</param>
        public LCDModule(string userName, string regCode, Ports port, Lines lines)
        {
            // The executing assembly's title is handed to the registration check below. If the
            // assembly carries no AssemblyTitleAttribute, the array is empty and aTA[0] throws
            // IndexOutOfRangeException.
            object[] aTA = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);

            System.Reflection.AssemblyTitleAttribute dammy3 = (System.Reflection.AssemblyTitleAttribute)aTA[0];

            Registration.RegistrationCore registrationCore;

            // A fresh RegistrationCore is built on every pass, and the loop ends only when
            // PassOrExit returns 0. Any other result starts another pass, so the constructor
            // returns only after the check has passed.
            while (true)
            {
               registrationCore = new Registration.RegistrationCore(dammy3.Title,
                                                                     userName, regCode, 14,
                                      "http://www.vendor.example/galtarex_lcd_module_library_for_net.xml");

               if (registrationCore.PassOrExit() == 0)
                   break;
            }

            // The public Ports values equal the wrapper's addresses (888 is 0x378, 632 is 0x278),
            // but each value is mapped by its own case. Any other value matches no case and leaves
            // parallelPort null, so every later call throws NullReferenceException.
            switch (port)
            {
                case Ports.LPT1:
                    parallelPort = new ParallelPort(ParallelPort.Ports.LPT1);
                    break;
                case Ports.LPT2:
                    parallelPort = new ParallelPort(ParallelPort.Ports.LPT2);
                    break;
            }

            this.lines = lines;
        }

        /// <summary>
        /// LCDModuleが開かれているかどうか
        /// </summary>
        public bool IsOpened
        {
            get
            {
                // Reports the wrapper's per-instance flag, which is set by a successful Open and
                // cleared by Close; it does not read the claim shared across processes.
                return parallelPort.IsOpened;
            }
        }

        /// <summary>
        /// 指定した所属の所定のパラレルポートを開きます。開けたら、あとはLCDModuleの機能を用いてLCDを操作できるように なります。
        /// </summary>
        public void Open()
        {
            // Claims the port across processes first. If another holder has it,
            // LPTPortAlreadyInUseException propagates and none of the steps below run.
            parallelPort.Open();

            // The wrapper's polling timer has been running since construction, so it is turned off
            // here before any bytes are driven out.
            parallelPort.RaiseEvents = false;

            // The data register setter throws InappropriateDataReadWriteModeException in read
            // mode, so write mode has to be chosen before the first byte is sent.
            parallelPort.Mode = ParallelPort.Modes.Write;
            parallelPort.DataRegister = 0;

            // All three control lines start low. After this, each byte sent raises and lowers pin
            // 1 and picks the level of pin 16, while pin 14 stays low throughout.
            parallelPort.Pin16 = ParallelPort.Potentials.Lo;
            parallelPort.Pin14 = ParallelPort.Potentials.Lo;
            parallelPort.Pin01 = ParallelPort.Potentials.Lo;

            lock (this)
            {
                // Traced through the cached bytes, the start-up sequence sends 0x01, then 0x02
                // (with the extra wait), then 0x06, 0x06, 0x0C, 0x0C and 0x0C, and finally 0x30 or
                // 0x38 from the switch below.
                Instruction(Instructions.ClearScreen);
                Instruction(Instructions.ReturnHome);
                Instruction(Instructions.DDRAMCounterIncrement);
                Instruction(Instructions.AccompaniesDisplayNoShift);
                Instruction(Instructions.DisplayOn);
                Instruction(Instructions.CursorOff);
                Instruction(Instructions.BlinkingOff);
                switch (lines)
                {
                    case Lines.OneLine:
                        // The compound assignment also stores the result in functionSet, so the
                        // field always matches the last function set sent.
                        DirectInstruction(functionSet &= 0xf7);
                        break;
                    case Lines.TwoLines:
                        DirectInstruction(functionSet |= 0x08);
                        break;
                }
                
                // A single default CharacterFont is written to all eight custom slots, so every
                // slot starts with the same pattern; SetFont can replace any slot afterwards.
                CharacterFont font = new CharacterFont();
                SetFont(FontCharacterCodes.Character00, font);
                SetFont(FontCharacterCodes.Character01, font);
                SetFont(FontCharacterCodes.Character02, font);
                SetFont(FontCharacterCodes.Character03, font);
                SetFont(FontCharacterCodes.Character04, font);
                SetFont(FontCharacterCodes.Character05, font);
                SetFont(FontCharacterCodes.Character06, font);
                SetFont(FontCharacterCodes.Character07, font);
            }
        }

        /// <summary>
        /// LCDModule を利用し終わったら、はこのClose メソッドによりパラレルポートを閉じてください。 LCDModuleが所属するアプリケーションの本体を終了する際はこの下のメソッドを必ず呼んでください。
        /// </summary>
        public void Close()
        {
            // Releases the port claim so that another instance or process can open it. No command
            // is sent to the module.
            parallelPort.Close();
        }

        /// <summary>
        /// Keeps the strobe high for at least one millisecond. Thread.Sleep can wait longer than
        /// that, depending on the system timer resolution.
        /// </summary>
        private void WaitLCD()
        {
            System.Threading.Thread.Sleep(1);
        }

        /// <summary>
        /// An extra 2 ms pause, used only after the 0x02 command byte and added on top of the 1 ms
        /// strobe wait.
        /// </summary>
        private void WaitLCDAfterRetHome()
        {
            System.Threading.Thread.Sleep(2);
        }

        /// <summary>
        /// Sends one command byte. Pin 16 goes low to mark the byte as a command, pin 1 is raised,
        /// the byte is put on the data lines, and after the wait pin 1 drops again. Pin 16 is set
        /// before pin 1 rises, so the byte's kind stays fixed for the whole pulse. Each call
        /// produces exactly one pulse.
        /// </summary>
        private void DirectInstruction(byte instructionValue)
        {
            lock (this)
            {
                parallelPort.Pin16 = ParallelPort.Potentials.Lo;
                parallelPort.Pin14 = ParallelPort.Potentials.Lo;
                parallelPort.Pin01 = ParallelPort.Potentials.Hi;
                parallelPort.DataRegister = instructionValue;
                WaitLCD();
                parallelPort.Pin01 = ParallelPort.Potentials.Lo;
                // Only the exact byte 0x02, which Instruction sends for ReturnHome, gets the
                // longer pause. Any other value returns as soon as pin 1 has dropped.
                if (instructionValue == 0x02)
                    WaitLCDAfterRetHome();
            }
        }

        /// <summary>
        /// Produces the same pulse as DirectInstruction but with pin 16 high, which marks the byte
        /// as data. Callers always choose where it lands by calling SetDDRAMAddress or
        /// SetCGRAMAddress first.
        /// </summary>
        private void DirectData(byte dataValue)
        {
            lock (this)
            {
                parallelPort.Pin16 = ParallelPort.Potentials.Hi;
                parallelPort.Pin14 = ParallelPort.Potentials.Lo;
                parallelPort.Pin01 = ParallelPort.Potentials.Hi;
                parallelPort.DataRegister = dataValue;
                WaitLCD();
                parallelPort.Pin01 = ParallelPort.Potentials.Lo;
            }
        }

        /// <summary>
        /// 使用可能な各命令を実行するメソッドです。
        /// </summary>
        /// <param name="instructionValue">LCDModuleの命令</param>
        public void Instruction(Instructions instructionValue)
        {
            lock (this)
            {
                // ClearScreen and ReturnHome send fixed bytes and leave the cached fields
                // untouched. Every other case changes one bit of its group byte and sends the
                // result. An Instructions value outside the enum matches no case and sends
                // nothing.
                switch (instructionValue)
                {
                    case Instructions.ClearScreen:
                        DirectInstruction(0x01);
                        break;
                    case Instructions.ReturnHome:
                        DirectInstruction(0x02);
                        break;
                    case Instructions.AccompaniesDisplayNoShift:
                        // Entry-mode bits in entryMode (base 0x04): 0x02 selects increment and
                        // 0x01 selects shift. For example, increment and then shift gives 0x06
                        // followed by 0x07.
                        DirectInstruction(entryMode &= 0xfe);
                        break;
                    case Instructions.AccompaniesDisplayShift:
                        DirectInstruction(entryMode |= 0x01);
                        break;
                    case Instructions.DDRAMCounterDecrement:
                        DirectInstruction(entryMode &= 0xfd);
                        break;
                    case Instructions.DDRAMCounterIncrement:
                        DirectInstruction(entryMode |= 0x02);
                        break;
                    case Instructions.DisplayOff:
                        // Display-control bits in displayOnOff (base 0x08): 0x04 is display, 0x02
                        // is cursor, 0x01 is blink.
                        DirectInstruction(displayOnOff &= 0xfb);
                        break;
                    case Instructions.DisplayOn:
                        DirectInstruction(displayOnOff |= 0x04);
                        break;
                    case Instructions.CursorOff:
                        DirectInstruction(displayOnOff &= 0xfd);
                        break;
                    case Instructions.CursorOn:
                        DirectInstruction(displayOnOff |= 0x02);
                        break;
                    case Instructions.BlinkingOff:
                        DirectInstruction(displayOnOff &= 0xfe);
                        break;
                    case Instructions.BlinkingOn:
                        DirectInstruction(displayOnOff |= 0x01);
                        break;
                    case Instructions.DisplayShift:
                        // Shift bits in cursorAndDisplayShift (base 0x10): 0x08 selects display
                        // shift over cursor move, and 0x04 selects right over left. Each call
                        // sends exactly one shift command with the current combination. For
                        // example, DisplayShift then ShiftRight sends 0x18 and then 0x1C.
                        DirectInstruction(cursorAndDisplayShift |= 0x08);
                        break;
                    case Instructions.CursorMove:
                        DirectInstruction(cursorAndDisplayShift &= 0xf7);
                        break;
                    case Instructions.ShiftLeft:
                        DirectInstruction(cursorAndDisplayShift &= 0xfb);
                        break;
                    case Instructions.ShiftRight:
                        DirectInstruction(cursorAndDisplayShift |= 0x04);
                        break;
                }
            }
        }

        private void SetCGRAMAddress(byte address)
        {
            lock (this)
            {
                // Adds the command bit 0x40 to the address after folding it into 0 to 0x3F. For
                // example, SetFont for Character03 passes 0x18 and sends 0x58, while an address of
                // 0x45 wraps to 0x05 and also sends 0x45.
                DirectInstruction((byte)(0x40 + address % 0x40));
            }
        }

        private void SetDDRAMAddress(byte address)
        {
            lock (this)
            {
                // Adds the command bit 0x80 to the address after folding it into 0 to 0x7F, so the
                // command is always between 0x80 and 0xFF. For example, Row02 at column 5 gives
                // address 0x45 and command 0xC5.
                DirectInstruction((byte)(0x80 + address % 0x80));
            }
        }

        /// <summary>
        /// 2行表示の場合は、画面の指定した場所に文字を書きます
        /// </summary>
        /// <param name="row">第1行か載せる行を指定します</param>
        /// <param name="colomn" >書く文字を置く列を指定します(0から39まで)</param>
        /// <param name="character">書く文字を直接指定します</param>
        public void WriteChar(Rows row, int colomn, char character)
        {
            // Row01 starts at address 0x00 and Row02 at 0x40, from row times 0x80 / 2. Columns
            // outside 0 to 39, and Row02 in one-line mode, are ignored with no error and no
            // output. In an unchecked context the char cast keeps only the low 8 bits of its
            // UTF-16 code unit: 'A' is sent as 0x41, and U+3042 would be sent as 0x42.
            lock (this)
            {
                switch (lines)
                {
                    case Lines.OneLine:
                        if (row != Rows.Row02)
                        {
                            if (colomn >= 0 && colomn < 40)
                            {
                                SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                                DirectData((byte)character);
                            }
                        }
                        break;
                    case Lines.TwoLines:
                        if (colomn >= 0 && colomn < 40)
                        {
                            SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                            DirectData((byte)character);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 2行表示の場合は、画面の指定した場所に文字を書きます
        /// </summary>
        /// <param name="row">第1行か載せる行を指定します</param>
        /// <param name="colomn" >書く文字を置く列を指定します(0から39まで)</param>
        /// <param name="character">書く文字を間接的に指定します</param>
        public void WriteChar(Rows row, int colomn, byte character)
        {
            // Follows the same placement rules as the char overload, but the byte is sent
            // unchanged, so any code can be written, including the FontCharacterCodes values 0 to
            // 7.
            lock (this)
            {
                switch (lines)
                {
                    case Lines.OneLine:
                        if (row != Rows.Row02)
                        {
                            if (colomn >= 0 && colomn < 40)
                            {
                                SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                                DirectData(character);
                            }
                        }
                        break;
                    case Lines.TwoLines:
                        if (colomn >= 0 && colomn < 40)
                        {
                            SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                            DirectData(character);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 指定した文字列を最初の文字を左上に位置させて指定した場所に表示します。
        /// </summary>
        public void WriteString(Rows row, int colomn, string str)
        {
            // The address is set once, for the first character, and the following bytes go out
            // back to back. This relies on the module's address counter stepping after each write,
            // which Open sets to increment. Characters that would fall past column 39 are skipped
            // rather than wrapped: from column 35, "HelloWorld" writes "Hello" in columns 35 to 39
            // and drops the rest. An empty string only sets the address, and a null string throws
            // NullReferenceException after the address command has been sent.
            lock (this)
            {
                switch (lines)
                {
                    case Lines.OneLine:
                        if (row != Rows.Row02)
                        {
                            if (colomn >= 0 && colomn < 40)
                            {
                                SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                                for (int i = 0; i < str.Length; i++)
                                {
                                    if (colomn + i < 40)
                                        DirectData((byte)str[i]);
                                }
                            }
                        }
                        break;
                    case Lines.TwoLines:
                        if (colomn >= 0 && colomn < 40)
                        {
                            SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                            for (int i = 0; i < str.Length; i++)
                            {
                                if (colomn + i < 40)
                                    DirectData((byte)str[i]);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 指定した文字列を最初の文字を左上に位置させて指定した場所に表示します。
        /// </summary>
        public void WriteString(Rows row, int colomn, byte[] str)
        {
            // Uses the same placement and clipping as the string overload, but bytes are sent
            // exactly as given, with no conversion. A null array throws NullReferenceException
            // after the address command has been sent.
            lock (this)
            {
                switch (lines)
                {
                    case Lines.OneLine:
                        if (row != Rows.Row02)
                        {
                            if (colomn >= 0 && colomn < 40)
                            {
                                SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                                for (int i = 0; i < str.Length; i++)
                                {
                                    if (colomn + i < 40)
                                        DirectData(str[i]);
                                }
                            }
                        }
                        break;
                    case Lines.TwoLines:
                        if (colomn >= 0 && colomn < 40)
                        {
                            SetDDRAMAddress((byte)((byte)row * (0x80 / 2) + colomn));
                            for (int i = 0; i < str.Length; i++)
                            {
                                if (colomn + i < 40)
                                    DirectData(str[i]);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// フォントの書き換えを行います
        /// </summary>
        /// <param name="charCode">書き換えるLCDの文字コード</param>
        /// <param name="charFont">LCDの新しく表示するフォント</param>
        public void SetFont(FontCharacterCodes charCode, CharacterFont charFont)
        {
            // Each slot is eight bytes long, so the slot number times 8 gives its start address.
            // For example, Character05 starts at 0x28 and is selected with command 0x68.
            lock (this)
            {
                SetCGRAMAddress((byte)((byte)charCode * 0x08));
                // The matrix is read as [column, row], with columns 0 to 4 and rows 0 to 7; an
                // array smaller than that throws IndexOutOfRangeException.
                bool[,] matrix = charFont.GetCharacterFontMatrix();
                for (int i = 0; i < 8; i++)
                {
                    // Column 0 becomes bit 0x10 and column 4 becomes bit 0x01, so a row with only
                    // columns 0 and 4 set is sent as 0x11. The eight rows are sent without a new
                    // address for each one, which relies on the address counter advancing after
                    // every data write. Later text writes are unaffected, because WriteChar and
                    // WriteString always select a DDRAM address first.
                    DirectData((byte)((matrix[0, i] ? 0x10 : 0x00) + (matrix[1, i] ? 0x08 : 0x00) + (matrix[2, i] ? 0x04 : 0x00)
                                + (matrix[3, i] ? 0x02 : 0x00) + (matrix[4, i] ? 0x01 : 0x00)));
                }
            }
        }
    }
}
