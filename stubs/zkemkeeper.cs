// Stand-in for zkemkeeper's CZKEMClass, the vendor's Windows-only COM SDK for ZK terminals that no
// registry serves. It holds only the members ZK calls, in the forms ZK.cs calls them, and works on
// the terminal file of Terminal.cs.
using System;
using Stubs;

namespace zkemkeeper {
    public class CZKEMClass {

        private Terminal terminal;

        /// <summary>
        /// True when a terminal answers at ip.
        /// </summary>
        public bool Connect_Net(string ip, int port) {
            terminal = Terminal.At(ip);
            return terminal != null;
        }

        public void Disconnect() {
            terminal = null;
        }

        public bool EnableDevice(int machine, bool enable) {
            return true;
        }

        public bool RefreshData(int machine) {
            return true;
        }

        /// <summary>
        /// Moves the terminal to newip: its file is renamed. A newip that is not an IPv4 address is
        /// refused.
        /// </summary>
        public bool SetDeviceIP(int machine, string newip) {
            if (!Terminal.IsAddress(newip))
                return false;
            terminal.MoveTo(newip);
            return true;
        }

        public bool GetSDKVersion(ref string version) {
            version = "stand-in 1.0";
            return true;
        }

        /// <summary>
        /// The terminal file's value under the option's name.
        /// </summary>
        public bool GetSysOption(int machine, string option, out string value) {
            value = terminal.Text(option);
            return value != null;
        }

        public bool GetVendor(ref string vendor) {
            vendor = terminal.Text("fabricante");
            return true;
        }

        public bool GetProductCode(int machine, out string product) {
            product = terminal.Text("produto");
            return true;
        }

        public bool GetDeviceMAC(int machine, ref string mac) {
            mac = terminal.Text("mac");
            return true;
        }

        public bool GetFirmwareVersion(int machine, ref string firmware) {
            firmware = terminal.Text("firmware");
            return true;
        }

        public bool GetPlatform(int machine, ref string platform) {
            platform = terminal.Text("plataforma");
            return true;
        }

        public bool GetSerialNumber(int machine, out string serial) {
            serial = terminal.Text("serial");
            return true;
        }

        /// <summary>
        /// Gives the terminal's date of manufacture, the one string info ZK reads.
        /// </summary>
        public bool GetDeviceStrInfo(int machine, int info, out string value) {
            value = terminal.Text("data_fabricacao");
            return true;
        }

        public bool GetDeviceTime(int machine, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second) {
            DateTime clock = terminal.Clock;
            year = clock.Year;
            month = clock.Month;
            day = clock.Day;
            hour = clock.Hour;
            minute = clock.Minute;
            second = clock.Second;
            return true;
        }

        public bool SetDeviceTime2(int machine, int year, int month, int day, int hour, int minute, int second) {
            terminal.Clock = new DateTime(year, month, day, hour, minute, second);
            return true;
        }
    }
}
