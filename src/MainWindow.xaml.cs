/*
 * A window that talks to an ESC over a HID device and lets the user ping it, read or set its
 * version, set its address and upload firmware. Once the window has a handle it asks Windows for
 * device-interface arrival notices and opens the first device that arrives. A single async read
 * loop splits each 32-byte report into packets through the shared hid object, logs each packet and
 * hands it to the upgrade state machine. Outgoing commands and upgrade packets all go through
 * write, and a 500 ms timer re-runs the upgrade step when no reply comes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Command = ESC_Toolset.hid_packet.Command;

namespace ESC_Toolset
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the read loop, send and upgrade_step: it builds outgoing packets, collects
        /// parsed incoming ones and holds the firmware, the bytes sent so far and the upgrade
        /// state.
        /// </summary>
        hid_packet hid = new hid_packet();
        IntPtr handle;
        FileStream stream;
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        public MainWindow()
        {
            InitializeComponent();
            timer.Tick += (s, e) => upgrade_step(null);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = winapi.FindWindow(null, Title);
            HwndSource.FromHwnd(hwnd).AddHook(wnd_proc);
            var filter = new winapi.DEV_BROADCAST_DEVICEINTERFACE { dbcc_devicetype = 5, dbcc_classguid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030") };
            filter.dbcc_size = Marshal.SizeOf(filter);
            winapi.RegisterDeviceNotification(hwnd, ref filter, 0);
        }

        IntPtr wnd_proc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Acts only while no stream is open, so a device that arrives while one is already
            // connected is ignored.
            if (msg == 0x0219 && wparam == 0x8000 && stream == null)
                open(Marshal.PtrToStructure<winapi.DEV_BROADCAST_DEVICEINTERFACE>(lparam).dbcc_name);
            return IntPtr.Zero;
        }

        void open(string path)
        {
            handle = winapi.CreateFile(Encoding.Unicode.GetBytes(path + "\0"), 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
            if (handle == new IntPtr(-1)) log("ESC not opened, error " + winapi.GetLastError());
            else read();
        }

        async void read()
        {
            // ownsHandle is false, so the raw handle must be closed by hand, as the catch block
            // does.
            stream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.ReadWrite, 0, true);
            log("ESC connected");
            byte[] report = new byte[32];
            try
            {
                while (true)
                {
                    await stream.ReadAsync(report, 0, 32);
                    // Byte 0 of each report is never parsed; bytes 1 to 31 are fed one at a time,
                    // so one report may complete zero, one or several packets.
                    for (int i = 1; i < 32; i++) hid.unpack(report[i]);
                    foreach (var p in hid.packets)
                    {
                        log((Command)p.cmd + ": " + Encoding.ASCII.GetString(p.buff, 6, p.len));
                        upgrade_step(p);
                    }
                    // Clearing here stops the next report from logging and replaying the same
                    // packets.
                    hid.packets.Clear();
                }
            }
            catch
            {
                // Any read failure counts as a disconnect; nulling stream lets the next arrival
                // reopen a device.
                stream = null;
                winapi.CloseHandle(handle);
                timer.Stop();
                log("ESC disconnected");
            }
        }

        /// <summary>
        /// A zero byte goes in front and only 32 bytes are written, so just the first 31 bytes of
        /// buff are sent; the returned task is dropped, so write errors are never seen.
        /// </summary>
        void write(hid_packet.DataPacket p) => _ = stream.WriteAsync(new byte[1].Concat(p.buff).ToArray(), 0, 32);

        void send(Command cmd, params byte[] data)
        {
            if (stream == null) log("no ESC connected");
            else write(hid.pack(hid_packet.Addr.ESC1, cmd, data));
        }

        void ping_click(object s, RoutedEventArgs e) => send(Command.ping);
        void get_version_click(object s, RoutedEventArgs e) => send(Command.get_version);
        void set_version_click(object s, RoutedEventArgs e) => send(Command.set_version, Encoding.ASCII.GetBytes(version_box.Text));

        void set_addr_click(object s, RoutedEventArgs e)
        {
            // TryParse rejects anything outside 0 to 255, such as "256" or "-1".
            if (byte.TryParse(addr_box.Text, out byte addr)) send(Command.set_addr, addr);
            else log("address: not a number from 0 to 255");
        }

        void upgrade_click(object s, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            if (stream == null) log("no ESC connected");
            else if (dialog.ShowDialog() == true)
            {
                hid.firmware = File.ReadAllBytes(dialog.FileName);
                hid.upgrade_state = hid_packet.UpgradeState.upgrade_request;
                upgrade_step(null);
            }
        }

        void upgrade_step(hid_packet.DataPacket reply)
        {
            var p = hid.upgrade(reply);
            // A reply that gives no next packet is ignored, and the timer keeps running so the
            // last packet is resent on the next tick.
            if (p == null && reply != null) return;
            timer.Stop();
            if (p != null) write(p);
            // The timer runs again only after a packet was sent and the upgrade has not ended; a
            // timer tick that yields null logs a failure and leaves the timer stopped.
            timer.IsEnabled = p != null && hid.upgrade_state != hid_packet.UpgradeState.end;
            log(p == null ? "upgrade failed" : timer.IsEnabled ? "upgrade: " + hid.sent + " of " + hid.firmware.Length + " bytes sent" : "upgrade finished");
        }

        void log(string line)
        {
            log_box.AppendText(line + "\n");
            log_box.ScrollToEnd();
        }
    }
}
