/*
 * Gives LCDModule pin-level access to a PC parallel port. ParallelPort reads and writes the data,
 * status and control registers, at the base address and the two after it, through the native Inp32
 * and Out32. Each pin property reads one register bit, or read-modify-writes it. The constructor
 * writes the native DLL to the system directory if it is missing and starts a polling timer. Open
 * claims the port through SystemWideBoolean, a flag shared across processes, and Close releases
 * it. While the port is open and polling is on, each tick compares pin levels with the previous
 * sample and raises PinStateChanged and DataByteStateChanged for each change.
 */
using System;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Security.Permissions;

namespace LCDModuleLibrary
{
    public partial class LCDModule
    {
        /// <summary>
        /// パラレルポート制御クラス
        /// </summary>
        private class ParallelPort
        {
            /// <summary>
            /// 接続するパラレルポートのアドレスを指定する際に使用する値
            /// </summary>
            public enum Ports
            {
                /// <summary>
                /// LPT1のアドレスは
                /// </summary>
                LPT1 = 0x378,
                /// <summary>
                /// LPT2のアドレスは
                /// </summary>
                LPT2 = 0x278
            };

            /// <summary>
            /// 読みとり時は各出力ピンの電位変化を各イベントを発生させることにより通知します。
            /// </summary>
            public enum ReadablePins
            {
                /// <summary>
                /// 2番ピン
                /// </summary>
                Pin02 = 0x00,
                /// <summary>
                /// 3番ピン
                /// </summary>
                Pin03,
                /// <summary>
                /// 4番ピン
                /// </summary>
                Pin04,
                /// <summary>
                /// 5番ピン
                /// </summary>
                Pin05,
                /// <summary>
                /// 6番ピン
                /// </summary>
                Pin06,
                /// <summary>
                /// 7番ピン
                /// </summary>
                Pin07,
                /// <summary>
                /// 8番ピン
                /// </summary>
                Pin08,
                /// <summary>
                /// 9番ピン
                /// </summary>
                Pin09,
                /// <summary>
                /// 10番ピン
                /// </summary>
                Pin10,
                /// <summary>
                /// 11番ピン
                /// </summary>
                Pin11,
                /// <summary>
                /// 12番ピン
                /// </summary>
                Pin12,
                /// <summary>
                /// 13番ピン
                /// </summary>
                Pin13,
                /// <summary>
                /// 15番ピン
                /// </summary>
                Pin15
            };

            /// <summary>
            /// パラレルポートの動作モードを切り替えます。
            /// </summary>
            public enum Modes
            {
                /// <summary>
                /// 読取モードです
                /// </summary>
                Read,
                /// <summary>
                /// 書込モードです
                /// </summary>
                Write
            };

            /// <summary>
            /// ピンの電位です。
            /// </summary>
            public enum Potentials
            {
                /// <summary>
                /// ハイレベル
                /// </summary>
                Hi,
                /// <summary>
                /// ローレベル
                /// </summary>
                Lo
            };

            /// <summary>
            /// 接続するパラレルポート名を格納します。
            /// </summary>
            private Ports port;

            /// <summary>
            /// 接続しているパラレルポート名を返却します。
            /// </summary>
            public Ports Port
            {
                get
                {
                    return port;
                }
            }

            /// <summary>
            /// True only between a successful Open and the next Close on this object. Every
            /// register property checks it and throws LPTPortNotOpenedException when it is false.
            /// </summary>
            private bool isOpened = false;

            /// <summary>
            /// Created lazily by Open or Close, with a name tied to the port, and null until one of
            /// them has run.
            /// </summary>
            private SystemWideBoolean lptIsInUse;

            /// <summary>
            /// Polls every 10 ms by default. System.Timers.Timer raises Elapsed on a thread-pool
            /// thread, so polling runs alongside the caller's own register writes. Its Enabled
            /// state is the value RaiseEvents reports.
            /// </summary>
            private System.Timers.Timer raiseEventsTimer = new System.Timers.Timer(10);
            /// <summary>
            /// Indexed by ReadablePins, whose values run from 0 (Pin02) to 12 (Pin15), which is why
            /// there are 13 slots. The array starts as all Hi, since Hi is the enum's zero value,
            /// and after that holds the levels from the last poll or snapshot.
            /// </summary>
            private Potentials[] previousPotentials = new Potentials[13];
            private Potentials[] currentPotentials = new Potentials[13];
            private PinStateChangedHandler pinStateChangedHandler;
            private DataByteStateChangedHandler dataByteStateChangedHandler;
            /// <summary>
            /// The last data byte sampled in read mode. It starts at 0 and is not refreshed in
            /// write mode, but status-pin changes report it as well.
            /// </summary>
            private byte currentDataByte;

            /// <summary>
            /// The port address is passed as a short, which both 0x378 (888) and 0x278 (632) fit.
            /// The entry point is resolved from the native DLL on its first call, which is why the
            /// constructor makes sure the file exists beforehand.
            /// </summary>
            [DllImport("scio.dll", EntryPoint = "Inp32")]
            private static extern short Inp32(short portAddress);

            /// <summary>
            /// Callers only ever pass byte values widened to short, so the value is always between
            /// 0 and 255.
            /// </summary>
            [DllImport("scio.dll", EntryPoint = "Out32")]
            private static extern void Out32(short portAddress, short value);

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public ParallelPort(Ports port)
            {
                this.port = port;

                // The DLL has to be in place before any register access, because the first Inp32
                // or Out32 call is what loads it.
                CreateTheDriverFileIfTheFileDoesNotExist();

                raiseEventsTimer.Elapsed += new System.Timers.ElapsedEventHandler(raiseEventsTimer_Elapsed);
                // Start sets Enabled back to true, so the timer is running once the constructor
                // returns. Ticks before Open do nothing because isOpened is still false. Because
                // RaiseEvents already reads true when Open runs, Open takes a snapshot.
                raiseEventsTimer.Enabled = false;
                raiseEventsTimer.Start();
            }

            private void CreateTheDriverFileIfTheFileDoesNotExist()
            {
                // The embedded resource bytes are written only when no file of that name exists in
                // the system directory, which is on the standard DLL search path; an existing file
                // is kept whatever it contains. Creating the file needs write access to that
                // directory, and without it the FileStream constructor throws and the port object
                // is never built.
                if (!File.Exists(Environment.SystemDirectory + @"\scio.dll"))
                {
                    FileStream driverFileStream
                                           = new FileStream(Environment.SystemDirectory + @"\scio.dll", FileMode.Create);
                    BinaryWriter driverFileBinaryWriter = new BinaryWriter(driverFileStream);
                    byte[] driverFileBytes = LCDModuleLibrary.Properties.Resources.scio;
                    driverFileBinaryWriter.Write(driverFileBytes);
                    // Closing the writer also closes the stream underneath it, so the second Close
                    // has no further effect.
                    driverFileBinaryWriter.Close();
                    driverFileStream.Close();
                }
            }

            /// <summary>
            /// パラレルポートを開くオブジェクトがすでに生成されているかどうかを返却します。
            /// </summary>
            public bool IsOpened
            {
                get
                {
                    return isOpened;
                }
            }

            /// <summary>
            /// パラレルポートを開きます。
            /// </summary>
            public void Open()
            {
                // The flag name is per port, so LPT1 and LPT2 can be claimed independently, even
                // by different processes. Its handles are opened once and kept for every later
                // Open and Close.
                switch (port)
                {
                    // The when guard creates the flag only on the first call. A port value that is
                    // neither LPT1 nor LPT2 leaves it null, and reading Value then throws
                    // NullReferenceException.
                    case Ports.LPT1 when lptIsInUse == null:
                        lptIsInUse = new SystemWideBoolean("GaltaRexLPT1");
                        break;
                    case Ports.LPT2 when lptIsInUse == null:
                        lptIsInUse = new SystemWideBoolean("GaltaRexLPT2");
                        break;
                }

                // A claim made by any instance in any process, including an earlier Open on this
                // same object, makes this throw LPTPortAlreadyInUseException.
                if (!lptIsInUse.Value)
                {
                    lptIsInUse.Value = true;
                    isOpened = true;

                    // previousPotentials starts as all Hi. Without this snapshot, every pin
                    // reading Lo would be reported as changed on the first tick.
                    if (RaiseEvents == true)
                        InitializeCurrentPotentials();
                }
                else
                {
                    throw new LPTPortAlreadyInUseException();
                }
            }

            /// <summary>
            /// パラレルポートを閉じます。
            /// </summary>
            public void Close()
            {
                // Unless Open has made one, a SystemWideBoolean opens handles to the same named
                // objects. The flag is cleared only if this instance opened the port, so calling
                // Close on an unopened port leaves another holder's claim intact.
                switch (port)
                {
                    case Ports.LPT1 when lptIsInUse == null:
                        lptIsInUse = new SystemWideBoolean("GaltaRexLPT1");
                        break;
                    case Ports.LPT2 when lptIsInUse == null:
                        lptIsInUse = new SystemWideBoolean("GaltaRexLPT2");
                        break;
                }

                if (isOpened)
                {
                    lptIsInUse.Value = false;
                    isOpened = false;
                }
            }

            /// <summary>
            /// Reads Mode first, so it throws LPTPortNotOpenedException on an unopened port. Pins 2
            /// to 9 are sampled only in read mode, and in write mode their slots keep older values.
            /// Status pins 10 to 13 and 15 are sampled in either mode.
            /// </summary>
            private void InitializeCurrentPotentials()
            {
                if (Mode == Modes.Read)
                {
                    currentPotentials[(int)ReadablePins.Pin02] = Pin02;
                    currentPotentials[(int)ReadablePins.Pin03] = Pin03;
                    currentPotentials[(int)ReadablePins.Pin04] = Pin04;
                    currentPotentials[(int)ReadablePins.Pin05] = Pin05;
                    currentPotentials[(int)ReadablePins.Pin06] = Pin06;
                    currentPotentials[(int)ReadablePins.Pin07] = Pin07;
                    currentPotentials[(int)ReadablePins.Pin08] = Pin08;
                    currentPotentials[(int)ReadablePins.Pin09] = Pin09;
                }
                currentPotentials[(int)ReadablePins.Pin10] = Pin10;
                currentPotentials[(int)ReadablePins.Pin11] = Pin11;
                currentPotentials[(int)ReadablePins.Pin12] = Pin12;
                currentPotentials[(int)ReadablePins.Pin13] = Pin13;
                currentPotentials[(int)ReadablePins.Pin15] = Pin15;
                // The snapshot is what the next poll compares against.
                currentPotentials.CopyTo(previousPotentials, 0);
            }

            /// <summary>
            /// パラレルポートのデータレジスタの値を直接返却/代入するプロパティです。
            /// </summary>
            public byte DataRegister
            {
                get
                {
                    // Reading requires an open port but works in both read and write mode.
                    if (isOpened)
                    {
                        return (byte)Inp32((short)port);
                    }
                    else
                    {
                        throw new LPTPortNotOpenedException();
                    }
                }
                set
                {
                    if (isOpened)
                    {
                        // Every write first reads the control register to check the direction bit,
                        // so each data byte costs an Inp32 as well as an Out32.
                        if (Mode == Modes.Write)
                        {
                            Out32((short)port, (short)value);
                        }
                        else
                        {
                            throw new InappropriateDataReadWriteModeException();
                        }
                    }
                    else
                    {
                        throw new LPTPortNotOpenedException();
                    }
                }
            }

            private byte StatusRegister
            {
                get
                {
                    if (isOpened)
                    {
                        // The status register sits at base+1. XOR 0x80 flips bit 7, which the port
                        // hardware inverts, so Pin11 reads in the same sense as the other status
                        // pins. For example, a raw 0x7F is returned as 0xFF.
                        return (byte)(Inp32((short)((int)port + 1)) ^ 0x80);
                    }
                    else
                    {
                        throw new LPTPortNotOpenedException();
                    }
                }
            }

            private byte ControlRegister
            {
                get
                {
                    if (isOpened)
                    {
                        // The control register sits at base+2. XOR 0x0b flips bits 0, 1 and 3
                        // (pins 1, 14 and 17), and the setter applies the same flip, so a value
                        // that is read, changed and written back keeps every untouched bit as it
                        // was. For example, a raw 0x04 reads as 0x0F.
                        return (byte)(Inp32((short)((int)port + 2)) ^ 0x0b);
                    }
                    else
                    {
                        throw new LPTPortNotOpenedException();
                    }
                }
                set
                {
                    if (isOpened)
                    {
                        // Because of the same XOR, writing 0x01 (pin 1 high, all others low) puts
                        // 0x0A on the port. The pin setters call the getter and then this setter,
                        // so each of them is a read-modify-write of the whole register.
                        Out32((short)((int)port + 2), (byte)(value ^ 0x0b));
                    }
                    else
                    {
                        throw new LPTPortNotOpenedException();
                    }
                }
            }

            /// <summary>
            /// 1番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin01
            {
                get
                {
                    // Bit 0 of the logical control value. The setter clears it with 0xfe or sets
                    // it with 0x01 and leaves every other control bit unchanged, including the
                    // Mode bit 0x20.
                    return ((ControlRegister & 0x01) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        ControlRegister &= 0xfe;
                    else
                        ControlRegister |= 0x01;
                }
            }

            /// <summary>
            /// 2番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin02
            {
                get
                {
                    // Pins 2 to 9 map to data bits 0 to 7 in order, ending with Pin09 at 0x80. The
                    // setters read the current byte and write it back with one bit changed, so
                    // like any data write they throw in read mode. For example, data 0x0F with
                    // Pin03 set to Lo becomes 0x0D.
                    return ((DataRegister & 0x01) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xfe;
                    else
                        DataRegister |= 0x01;
                }
            }

            /// <summary>
            /// 3番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin03
            {
                get
                {
                    return ((DataRegister & 0x02) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xfd;
                    else
                        DataRegister |= 0x02;
                }
            }

            /// <summary>
            /// 4番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin04
            {
                get
                {
                    return ((DataRegister & 0x04) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xfb;
                    else
                        DataRegister |= 0x04;
                }
            }

            /// <summary>
            /// 5番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin05
            {
                get
                {
                    return ((DataRegister & 0x08) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xf7;
                    else
                        DataRegister |= 0x08;
                }
            }

            /// <summary>
            /// 6番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin06
            {
                get
                {
                    return ((DataRegister & 0x10) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xef;
                    else
                        DataRegister |= 0x10;
                }
            }

            /// <summary>
            /// 7番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin07
            {
                get
                {
                    return ((DataRegister & 0x20) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xdf;
                    else
                        DataRegister |= 0x20;
                }
            }

            /// <summary>
            /// 8番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin08
            {
                get
                {
                    return ((DataRegister & 0x40) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0xbf;
                    else
                        DataRegister |= 0x40;
                }
            }

            /// <summary>
            /// 9番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin09
            {
                get
                {
                    // The highest data bit. Its setter's mask 0x7f clears only this bit.
                    return ((DataRegister & 0x80) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        DataRegister &= 0x7f;
                    else
                        DataRegister |= 0x80;
                }
            }

            /// <summary>
            /// 10番ピンの電位を入力するプロパティです
            /// </summary>
            public Potentials Pin10
            {
                get
                {
                    // Pins 10 to 13 and 15 are read-only status bits 0x40, 0x80, 0x20, 0x10 and
                    // 0x08, and every poll samples them whatever the mode.
                    return ((StatusRegister & 0x40) != 0) ? Potentials.Hi : Potentials.Lo;
                }
            }

            /// <summary>
            /// 11番ピンの電位を入力するプロパティです
            /// </summary>
            public Potentials Pin11
            {
                get
                {
                    // Bit 0x80 is the one StatusRegister flips, so this pin reads Hi in the same
                    // sense as the other status pins.
                    return ((StatusRegister & 0x80) != 0) ? Potentials.Hi : Potentials.Lo;
                }
            }

            /// <summary>
            /// 12番ピンの電位を入力するプロパティです
            /// </summary>
            public Potentials Pin12
            {
                get
                {
                    return ((StatusRegister & 0x20) != 0) ? Potentials.Hi : Potentials.Lo;
                }
            }

            /// <summary>
            /// 13番ピンの電位を入力するプロパティです
            /// </summary>
            public Potentials Pin13
            {
                get
                {
                    return ((StatusRegister & 0x10) != 0) ? Potentials.Hi : Potentials.Lo;
                }
            }

            /// <summary>
            /// 14番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin14
            {
                get
                {
                    // Bit 1 of the control value, one of the XOR-adjusted bits. LCDModule keeps it
                    // low.
                    return ((ControlRegister & 0x02) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        ControlRegister &= 0xfd;
                    else
                        ControlRegister |= 0x02;
                }
            }

            /// <summary>
            /// 15番ピンの電位を入力するプロパティです
            /// </summary>
            public Potentials Pin15
            {
                get
                {
                    return ((StatusRegister & 0x08) != 0) ? Potentials.Hi : Potentials.Lo;
                }
            }

            /// <summary>
            /// 16番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin16
            {
                get
                {
                    // Bit 2 of the control value, which is not in the XOR mask. LCDModule uses it
                    // to tell command bytes (Lo) from data bytes (Hi).
                    return ((ControlRegister & 0x04) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        ControlRegister &= 0xfb;
                    else
                        ControlRegister |= 0x04;
                }
            }

            /// <summary>
            /// 17番ピンの電位を入出力するプロパティです
            /// </summary>
            public Potentials Pin17
            {
                get
                {
                    // Bit 3, which is XOR-adjusted. LCDModule never sets it, so it keeps whatever
                    // level the register already had.
                    return ((ControlRegister & 0x08) != 0) ? Potentials.Hi : Potentials.Lo;
                }
                set
                {
                    if (value == Potentials.Lo)
                        ControlRegister &= 0xf7;
                    else
                        ControlRegister |= 0x08;
                }
            }

            /// <summary>
            /// パラレルポートの動作モードを切り替えます。
            /// </summary>
            public Modes Mode
            {
                get
                {
                    // Bit 0x20 of the control value sets the direction: when it is set the port is
                    // in Read, and when clear in Write. The data register setter checks it before
                    // every write.
                    return ((ControlRegister & 0x20) != 0) ? Modes.Read : Modes.Write;
                }
                set
                {
                    if (value == Modes.Write)
                        ControlRegister &= 0xdf;
                    else
                        ControlRegister |= 0x20;
                    // After a direction change, the snapshot is retaken so that pins 2 to 9 are
                    // compared against levels sampled under the new mode.
                    if (RaiseEvents)
                        InitializeCurrentPotentials();
                } 
            }

            /// <summary>
            /// Whether the polling timer is enabled. It reads true from construction onward,
            /// because the constructor starts the timer.
            /// </summary>
            public bool RaiseEvents
            {
                get
                {
                    return raiseEventsTimer.Enabled;
                }
                set
                {
                    // The snapshot is taken before the timer is enabled, so the first tick
                    // compares against current levels. Taking it reads registers, so turning
                    // polling on for an unopened port throws LPTPortNotOpenedException and leaves
                    // the timer unchanged. Turning polling off only disables the timer.
                    if (value == true)
                        InitializeCurrentPotentials();
                    raiseEventsTimer.Enabled = value;
                }
            }

            /// <summary>
            /// The timer interval, 10 ms unless changed. System.Timers.Timer rejects a value of
            /// zero or less with an ArgumentException.
            /// </summary>
            public double TimeIntervalBetweenEventsInMilliseconds
            {
                get
                {
                    return raiseEventsTimer.Interval;
                }
                set
                {
                    raiseEventsTimer.Interval = value;
                }
            }

            /// <summary>
            /// MethodImplOptions.Synchronized makes each accessor lock the instance, so handlers
            /// added or removed from several threads combine without any of them being lost.
            /// </summary>
            public event PinStateChangedHandler PinStateChanged
            {
                [MethodImpl(MethodImplOptions.Synchronized)]
                add
                {
                    pinStateChangedHandler += value;
                }

                [MethodImpl(MethodImplOptions.Synchronized)]
                remove
                {
                    pinStateChangedHandler -= value;
                }
            }

            /// <summary>
            /// Uses the same synchronized add and remove as PinStateChanged; it is raised alongside
            /// every pin event.
            /// </summary>
            public event DataByteStateChangedHandler DataByteStateChanged
            {
                [MethodImpl(MethodImplOptions.Synchronized)]
                add
                {
                    dataByteStateChangedHandler += value;
                }

                [MethodImpl(MethodImplOptions.Synchronized)]
                remove
                {
                    dataByteStateChangedHandler -= value;
                }
            }

            /// <summary>
            /// Keeps one boolean in the count of a named semaphore, so every process that opens the
            /// same name sees the same value: a count of 5 means false and 6 means true. The named
            /// mutex makes each read or write of the value a single step across processes.
            /// </summary>
            private class SystemWideBoolean
            {
                /// <summary>
                /// The base count, meaning false; true is one above it. Through this class the
                /// count stays at 5 or 6 between calls, well below the maximum of 10.
                /// </summary>
                private const int initialCount = 5;
                private const int maximumCount = 10;
                private Mutex mutex;
                private Semaphore semaphore;
                public SystemWideBoolean(string systemWideBooleanName)
                {
                    // Created unowned, so constructing the flag never blocks; the mutex is only
                    // taken inside Value.
                    mutex = new Mutex(false, systemWideBooleanName + "Mutex");
                    // If a semaphore with this name already exists, for example one opened by
                    // another process for the same port, this opens it with its current count. The
                    // counts 5 and 10 apply only when it is first created.
                    semaphore = new Semaphore(initialCount, maximumCount, systemWideBooleanName + "Semaphore");
                }

                public bool Value
                {
                    get
                    {
                        bool value = false;
                        // The getter takes one unit and gives it back. Release returns the count
                        // from before it was called, so 4 means the stored count was 5 (false) and
                        // 5 means it was 6 (true). Any other count reads as false, and the count
                        // is unchanged when the getter returns.
                        mutex .WaitOne();
                        semaphore.WaitOne();
                        switch (semaphore.Release())
                        {
                            case initialCount - 1:
                                value = false;
                                break;
                            case initialCount:
                                value = true;
                                break;
                        }
                        // The mutex is released only after the probe has restored the count, so no
                        // other caller ever sees the temporarily lower value.
                        mutex.ReleaseMutex();
                        return value;
                    }
                    set
                    {
                        mutex.WaitOne();
                        semaphore.WaitOne();
                        // To set true, the probe returns 4 when the value was false, and the extra
                        // Release raises the count to 6; if the value was already true, nothing
                        // more happens. To set false, the probe returns 5 when the value was true,
                        // and the extra WaitOne lowers the count to 5. Repeating a set with the
                        // same value therefore leaves the count unchanged.
                        if (value == true)
                        {
                            switch (semaphore.Release())
                            {
                                case initialCount - 1:
                                    semaphore.Release();
                                    break;
                            }
                        }
                        else
                        {
                            switch (semaphore.Release())
                            {
                                case initialCount:
                                    semaphore.WaitOne();
                                    break;
                            }
                        }
                        mutex.ReleaseMutex();
                    }
                }
            }

            private void raiseEventsTimer_Elapsed(object sender, EventArgs e)
            {
                // Runs on a thread-pool thread at each interval while the timer is enabled.
                CheckWhetherPinStateChanged();
            }

            private void CheckWhetherPinStateChanged()
            {
                // Each handler is read once, so one removed on another thread during the poll
                // cannot turn null between a check and its call.
                PinStateChangedHandler pinStateChangedHandler = this.pinStateChangedHandler;
                DataByteStateChangedHandler dataByteStateChangedHandler = this.dataByteStateChangedHandler;
                // Nothing is sampled while the port is closed, which covers every tick between
                // construction and Open.
                if (isOpened)
                {
                    // Data pins 2 to 9 count as inputs only in read mode, so they are sampled and
                    // compared only then.
                    if (Mode == Modes.Read)
                    {
                        // The byte is read once here, and each Pin02 to Pin09 property then reads
                        // the data register again.
                        currentDataByte = DataRegister;
                        currentPotentials[(int)ReadablePins.Pin02] = Pin02;
                        currentPotentials[(int)ReadablePins.Pin03] = Pin03;
                        currentPotentials[(int)ReadablePins.Pin04] = Pin04;
                        currentPotentials[(int)ReadablePins.Pin05] = Pin05;
                        currentPotentials[(int)ReadablePins.Pin06] = Pin06;
                        currentPotentials[(int)ReadablePins.Pin07] = Pin07;
                        currentPotentials[(int)ReadablePins.Pin08] = Pin08;
                        currentPotentials[(int)ReadablePins.Pin09] = Pin09;
                        // Each changed pin raises one PinStateChanged with its new level and one
                        // DataByteStateChanged with the whole byte. For example, going from 0x00
                        // to 0x05 changes Pin02 and Pin04, which gives two pin events and two byte
                        // events, each carrying 0x05. The handlers run on the timer thread before
                        // the next pin is compared.
                        if (previousPotentials[(int)ReadablePins.Pin02] != currentPotentials[(int)ReadablePins.Pin02])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin02, currentPotentials[(int)ReadablePins.Pin02]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin03] != currentPotentials[(int)ReadablePins.Pin03])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin03, currentPotentials[(int)ReadablePins.Pin03]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin04] != currentPotentials[(int)ReadablePins.Pin04])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin04, currentPotentials[(int)ReadablePins.Pin04]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin05] != currentPotentials[(int)ReadablePins.Pin05])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin05, currentPotentials[(int)ReadablePins.Pin05]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin06] != currentPotentials[(int)ReadablePins.Pin06])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin06, currentPotentials[(int)ReadablePins.Pin06]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin07] != currentPotentials[(int)ReadablePins.Pin07])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin07, currentPotentials[(int)ReadablePins.Pin07]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin08] != currentPotentials[(int)ReadablePins.Pin08])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin08, currentPotentials[(int)ReadablePins.Pin08]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        if (previousPotentials[(int)ReadablePins.Pin09] != currentPotentials[(int)ReadablePins.Pin09])
                        {
                            if (pinStateChangedHandler != null)
                            {
                                pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin09, currentPotentials[(int)ReadablePins.Pin09]));
                            }
                            if (dataByteStateChangedHandler != null)
                            {
                                dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                            }
                        }
                        // The previous levels are updated only after all comparisons are done, so
                        // each change is reported once, on the poll that first sees it.
                        for (int i = (int)ReadablePins.Pin02; i <= (int)ReadablePins.Pin09; i++)
                            previousPotentials[i] = currentPotentials[i];
                    }
                    // Status pins are sampled and compared on every poll, in read mode and in
                    // write mode.
                    currentPotentials[(int)ReadablePins.Pin10] = Pin10;
                    currentPotentials[(int)ReadablePins.Pin11] = Pin11;
                    currentPotentials[(int)ReadablePins.Pin12] = Pin12;
                    currentPotentials[(int)ReadablePins.Pin13] = Pin13;
                    currentPotentials[(int)ReadablePins.Pin15] = Pin15;
                    // A status change also raises DataByteStateChanged. It carries currentDataByte
                    // as last read in read mode, or 0 if no poll has run in read mode.
                    if (previousPotentials[(int)ReadablePins.Pin10] != currentPotentials[(int)ReadablePins.Pin10])
                    {
                        if (pinStateChangedHandler != null)
                        {
                            pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin10, currentPotentials[(int)ReadablePins.Pin10]));
                        }
                        if (dataByteStateChangedHandler != null)
                        {
                            dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                        }
                    }
                    if (previousPotentials[(int)ReadablePins.Pin11] != currentPotentials[(int)ReadablePins.Pin11])
                    {
                        if (pinStateChangedHandler != null)
                        {
                            pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin11, currentPotentials[(int)ReadablePins.Pin11]));
                        }
                        if (dataByteStateChangedHandler != null)
                        {
                            dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                        }
                    }
                    if (previousPotentials[(int)ReadablePins.Pin12] != currentPotentials[(int)ReadablePins.Pin12])
                    {
                        if (pinStateChangedHandler != null)
                        {
                            pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin12, currentPotentials[(int)ReadablePins.Pin12]));
                        }
                        if (dataByteStateChangedHandler != null)
                        {
                            dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                        }
                    }
                    if (previousPotentials[(int)ReadablePins.Pin13] != currentPotentials[(int)ReadablePins.Pin13])
                    {
                        if (pinStateChangedHandler != null)
                        {
                            pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin13, currentPotentials[(int)ReadablePins.Pin13]));
                        }
                        if (dataByteStateChangedHandler != null)
                        {
                            dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                        }
                    }
                    if (previousPotentials[(int)ReadablePins.Pin15] != currentPotentials[(int)ReadablePins.Pin15])
                    {
                        if (pinStateChangedHandler != null)
                        {
                            pinStateChangedHandler(this, new PinStateChangedEventArgs(port, ReadablePins.Pin15, currentPotentials[(int)ReadablePins.Pin15]));
                        }
                        if (dataByteStateChangedHandler != null)
                        {
                            dataByteStateChangedHandler(this, new DataByteStateChangedEventArgs(port, currentDataByte));
                        }
                    }
                    // ReadablePins.Pin10 to Pin15 have the values 8 to 12, so this copies exactly
                    // the five status slots.
                    for (int i = (int)ReadablePins.Pin10; i <= (int)ReadablePins.Pin15; i++)
                        previousPotentials[i] = currentPotentials[i];
                }
            }

            /// <summary>
            /// Handler type for PinStateChanged. The event args carry the port, the pin and the
            /// level it was just sampled at.
            /// </summary>
            public delegate void PinStateChangedHandler(object sender, PinStateChangedEventArgs e);

            /// <summary>
            /// Handler type for DataByteStateChanged. The event args carry the port and the byte
            /// sampled during that poll.
            /// </summary>
            public delegate void DataByteStateChangedHandler(object sender, DataByteStateChangedEventArgs e);
        }

        /// <summary>
        /// An immutable record of one pin change: the port, the readable pin, and the level it has
        /// just been sampled at.
        /// </summary>
        private class PinStateChangedEventArgs : EventArgs
        {
            public readonly ParallelPort.Ports port;
            public readonly ParallelPort.ReadablePins readablePin;
            public readonly ParallelPort.Potentials potential;

            public PinStateChangedEventArgs(ParallelPort.Ports port, ParallelPort.ReadablePins readablePin, ParallelPort.Potentials potential)
            {
                this.port = port;
                this.readablePin = readablePin;
                this.potential = potential;
            }
        }

        /// <summary>
        /// An immutable record of the data byte sampled during the poll that raised the event,
        /// together with the port it came from.
        /// </summary>
        private class DataByteStateChangedEventArgs : EventArgs
        {
            public readonly ParallelPort.Ports port;
            public readonly byte value;

            public DataByteStateChangedEventArgs(ParallelPort.Ports port, byte value)
            {
                this.port = port;
                this.value = value;
            }
        }
        /// <summary>
        /// データの読込モード時に、データの書込を行おうとした場合にスローされる実行時例外です。
        /// </summary>
        private class InappropriateDataReadWriteModeException : Exception
        {
            /// <summary>
            /// The parameterless form is the one the DataRegister setter throws when Mode is Read.
            /// </summary>
            public InappropriateDataReadWriteModeException()
                : base()
            {
            }

            /// <param name="message">表示して欲しいメッセージ</param>
            public InappropriateDataReadWriteModeException(string message)
                : base(message)
            {
            }

            /// <param name="message">表示して欲しいメッセージ</param>
            public InappropriateDataReadWriteModeException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }
    }
}
