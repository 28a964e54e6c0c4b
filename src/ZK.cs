/*
 * Shared base for devices driven through zkemkeeper's CZKEMClass. czk starts null and is
 * dereferenced by every instance method, so it must be assigned before any of them runs. Each
 * operation connects to ip and port with Connect_Net, passes MachineNumber, and disconnects before
 * returning; SetIP and GetInfo also disable the device while they work and enable it again
 * afterwards. GetErrorMessage turns SDK error codes into English text.
 */
using System;
using Watchdog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lantavex {
    public abstract class ZK : NativeDevice {

        /// <summary>
        /// Unlisted codes give "Unknown".
        /// </summary>
        static public string GetErrorMessage(int err) {
            switch(err){
                case 0:
                    return "Connected successfully";
                case 1:
                    return "Correct operation";
                case 4:
                    return "Parameter error";
                case -1:
                    return "The SDK is not initialized and needs to be reconnected";
                case -2:
                    return "File read/write error";
                case -3:
                    return "Wrong size";
                case -4:
                    return "Insufficient space";
                case -5:
                    return "Data already exists";
                case -10:
                    return "The length of transmitted data is incorrect";
                case 101:
                    return "Buffer allocation error";
                case -100:
                    return "Not supported or the data does not exist";
                case -101:
                    return "malloc memory failed";
                case -102:
                    return "face template version error, like 8.0 face template send to 7.0 device";
                case -103:
                    return "device send back error of face version error";
                case -199:
                    return "New Mode";
                case -201:
                    return "Device is busy";
                case 102:
                    return "repeat invoking";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// port stays text and is parsed with Int32.Parse on every call, which throws
        /// FormatException for non-numeric values.
        /// </summary>
        public ZK(JObject c): base(c) {
            ip = c.GetValue("ip").ToString();
            port = c.GetValue("porta").ToString();

            czk = null;
        }

        /// <summary>
        /// Connects to the current address and writes the new IP, but leaves this.ip unchanged;
        /// whoever calls this must update the config. -1 when the device can't be reached or
        /// refuses the new IP.
        /// </summary>
        public override int SetIP(string newip) {
            bool ok = this.czk.Connect_Net(this.ip, Int32.Parse(this.port));

            if (false == ok) {
                verboseERROR("Falha ao tentar conectar " + this.ip + ":" + this.port);
                return -1;
            }

            this.czk.EnableDevice(MachineNumber, false);

            // RefreshData, re-enabling and Disconnect run even when SetDeviceIP fails, so the
            // device is not left disabled.
            if (false == this.czk.SetDeviceIP(MachineNumber, newip))
                ok = false;
            this.czk.RefreshData(MachineNumber);

            this.czk.EnableDevice(MachineNumber, true);
            this.czk.Disconnect();

            return ok ? 0 : -1;

        }

        public override void GetInfo(JObject info) {
            String SDKVersion = null;
            // The SDK version is added before connecting, so info gets "sdk" even when the
            // connection fails.
            this.czk.GetSDKVersion(ref SDKVersion);
            info.Add("sdk", SDKVersion);


            bool ok = this.czk.Connect_Net(this.ip, Int32.Parse(this.port));
            if (false == ok) {
                verboseERROR("Falha ao tentar conectar " + this.ip + ":" + this.port);
                return;
            }

            String firmware = "",
                    mac = "",
                    platform = "",
                    serial = "",
                    vendor = "",
                    product = "",
                    ptime = "",
                    ver = "";

            this.czk.EnableDevice(MachineNumber, false);

            this.czk.GetSysOption(MachineNumber, "~ZKFPVersion", out ver);
            this.czk.GetSysOption(MachineNumber, "ZKFaceVersion", out ver);

            this.czk.GetVendor(ref vendor);
            this.czk.GetProductCode(MachineNumber, out product);
            this.czk.GetDeviceMAC(MachineNumber, ref mac);
            this.czk.GetFirmwareVersion(MachineNumber, ref firmware);
            this.czk.GetPlatform(MachineNumber, ref platform);
            this.czk.GetSerialNumber(MachineNumber, out serial);

            this.czk.GetDeviceStrInfo(MachineNumber, 1, out ptime);

            this.czk.EnableDevice(MachineNumber, true);
            this.czk.Disconnect();

            // Values go into info only after Disconnect; a getter that fails leaves its empty
            // string in place.
            info.Add("Firmver", firmware);
            info.Add("Mac", mac);
            info.Add("Platform", platform);
            info.Add("SN", serial);
            info.Add("Producter", vendor);
            info.Add("DeviceName", product);
            info.Add("ProductTime", ptime);
        }

        public override DateTime GetTime() {
            bool ok = this.czk.Connect_Net(this.ip, Int32.Parse(this.port));

            if (false == ok) {
                verboseERROR("Falha ao tentar conectar " + this.ip + ":" + this.port);
                return DateTime.MinValue;
            }

            int year = 0, month = 0, day = 0;
            int hour = 0, min = 0, sec = 0;

            bool read = this.czk.GetDeviceTime(MachineNumber, ref year, ref month, ref day, ref hour, ref min, ref sec);

            // Disconnects before checking the read, so the connection is closed on both paths.
            czk.Disconnect();

            if (false == read)
                return DateTime.MinValue;

            // DateTime's constructor throws ArgumentOutOfRangeException if the device returns an
            // impossible field, such as month 0.
            DateTime dt = new DateTime(year, month, day, hour, min, sec);

            return dt;
        }

        public override bool SetTime(int diff) { // Set Date & Time with offset
            bool ok = this.czk.Connect_Net(this.ip, Int32.Parse(this.port));

            if (false == ok) {
                verboseERROR("Falha ao tentar conectar " + this.ip + ":" + this.port);
                return false;
            }

            // diff is a number of hours applied to the host's local clock: a diff of -3 writes a
            // time three hours behind it.
            DateTime dt = DateTime.Now;
            dt = dt.AddHours(diff);

            if (false == this.czk.SetDeviceTime2(MachineNumber, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second))
                ok = false;

            // Runs whether or not the write succeeded.
            this.czk.Disconnect();

            return ok;
        }

        /// <summary>
        /// Static, so every instance passes the same machine number on each czk call.
        /// </summary>
        static protected int MachineNumber = 1;

        protected zkemkeeper.CZKEMClass czk = null;

    }
}
