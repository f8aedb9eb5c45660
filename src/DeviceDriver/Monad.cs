/*
 * Drives one device on a shared RS232 bus. Connect hooks OnReceived to the bus's finish event.
 * Send builds a framed request through the MonadHandler parser chain, records it as pending and
 * writes it to the bus. OnReceived gathers reply bytes until the expected length arrives or the
 * bus reports an error. ParseReceived then checks and decodes the reply, and the caller's callback
 * gets 0 on success or 2 on failure. Pending state is keyed by this device's bus address, so
 * Connect must succeed before Send.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace DeviceDriver
{
    /// <summary>
    /// Per-command reply state: receivedData is sized to the reply length the parser expects,
    /// receivedIdx counts bytes received so far, and buf receives the decoded value.
    /// </summary>
    public class MonadInfo
    {
        public int hashID;
        public byte[] receivedData;
        public int receivedIdx = 0;
        public bufdata buf;
        public MonadInfo(int hash, int response, bufdata buffer)
        {
            hashID = hash;
            receivedData = new byte[response];
            buf = buffer;
        }
    }
    public class Monad: IModule
    {
        #region variables
        ILog _log = LogManager.GetLogger("TShake");
        private DeviceBus.RS232Bus rsbus = null;
        private string ConnectString;
        private bool Connected = false;        
        /// <summary>
        /// Read from the fourth comma-separated field of the connect string; it keys all three
        /// pending-command dictionaries, so only one command per device can be pending at a time.
        /// </summary>
        private int self232Address;

        private Dictionary<int, MonadInfo> Commands = new Dictionary<int, MonadInfo>();
        private Dictionary<int, OnCommandFinished> callback_list = new Dictionary<int, OnCommandFinished>();
        private Dictionary<int, int> token_hash = new Dictionary<int, int>();

        private DeviceBus.OnRS232BusFinished finishInformer = null;

        private string notify_name = null;
        private OnDeviceNotify notify_callback = null;

        private object lockobj;
        #endregion

        public Monad()
        {
            lockobj = new object();
        }

        public static Monad CreateInstance()
        {
            return new Monad();
        }
        public bool Connect(string connectstr)
        {
            // The bus instance is fetched once per connect string; a later call with a different
            // string is refused without touching the current bus.
            if (rsbus == null)
            {
                rsbus = DeviceBus.RS232Bus.GetInstance(connectstr);
                ConnectString = connectstr;
            }
            else if (ConnectString != connectstr)
                return false;

            if (Connected)
                return true;

            if (rsbus.Connect())
            {
                // Expects at least four comma-separated fields; for "a,b,c,7" the address is 7,
                // and a non-numeric fourth field leaves it at 0.
                string[] ps = connectstr.Trim().Split(',');
                int.TryParse(ps[3], out self232Address);

                // The null check keeps repeated Connect calls from subscribing OnReceived twice,
                // which would make every reply be processed twice.
                if (finishInformer == null)
                {
                    finishInformer = new DeviceBus.OnRS232BusFinished(OnReceived);
                    rsbus.finishHandler += finishInformer;
                }
                Connected = true;
                return true;
            }
            else
                return false;
        }        
        public bool Disconnect()
        {
            if (Connected)
            {
                if (finishInformer != null)
                {
                    rsbus.finishHandler -= finishInformer;
                    finishInformer = null;
                }
            }

            // Only a successful close clears the stored string and bus, so a later Connect fetches
            // a fresh bus instance.
            if (rsbus.DisConnect())
            {
                ConnectString = "";
                rsbus = null;
                Connected = false;
                return true;
            }
            else
                return false;
        }
        public bool Reconnect()
        {
            return rsbus.Reconnect();
        }
        public bool isConnected()
        {
            return Connected;
        }
        public void SetNotify(string name, OnDeviceNotify notify)
        {
            notify_name = name;
            notify_callback = notify;
        }

        public void Send(int hashID, string cmdword, string cmdparas, OnCommandFinished callback, bufdata output, params object[] input)
        {
            string message = "";
            int receivedLength;
            bool parseOK;
            // Read.ParseCommand heads the chain Read, Write, SetTemp, GetTemp; it returns the
            // request bytes and the expected reply length.
            byte[] cmds = MonadHandler.Read.ParseCommand(cmdword, cmdparas, out parseOK, out receivedLength, ref message);
            if (parseOK)
            {
                // The first three bytes are always overwritten with the frame header, whatever the
                // parser put there.
                cmds[0] = 90;
                cmds[1] = 0x02;
                cmds[2] = 0x02;
                // The CRC covers every byte before the last two and is stored in them, high byte
                // first, so it must run after the header is written.
                GetCRC(cmds, out cmds[cmds.Length - 2], out cmds[cmds.Length - 1]);

                MonadInfo mi = new MonadInfo(hashID, receivedLength, output);
                lock (lockobj)
                {
                    // Dictionary.Add throws ArgumentException if a command for this address is
                    // still pending, so the next Send must wait until OnReceived removes it.
                    Commands.Add(self232Address, mi);
                    callback_list.Add(self232Address, callback);
                    token_hash.Add(self232Address, hashID);
                }
                rsbus.Send(cmds);
            }
            else
            {
                // A parse failure is reported at once with code 2; nothing is recorded or sent.
                callback(hashID, 2, $"Failed to parse command:{cmdword} {cmdparas}");
            }
        }
        public void OnReceived(byte[] data, DeviceBus.RS232CmdState state)
        {
            if (!Commands.ContainsKey(self232Address))
                return;

            MonadInfo mi = Commands[self232Address];
            //接收数据包，复制到receiveData
            for (int i = mi.receivedIdx, j = 0; j < data.Length && i < mi.receivedData.Length; i++, j++)
            {
                // Copying resumes at receivedIdx, so a reply split across several bus events is
                // reassembled; bytes past the expected length are dropped.
                mi.receivedData[i] = data[j];
                mi.receivedIdx = i + 1;
            }
            // Entries are removed before the callback runs, so the callback may issue the next
            // Send; a bus error ends the command even when the reply is short.
            if (mi.receivedIdx == mi.receivedData.Length || state == DeviceBus.RS232CmdState.RS232_ERROR
                || state == DeviceBus.RS232CmdState.RS232_MONAD_ERROR)
            {
                mi.receivedIdx = 0;
                OnCommandFinished cb = callback_list[self232Address];
                int hash = mi.hashID;
                lock (lockobj)
                {
                    Commands.Remove(self232Address);
                    token_hash.Remove(self232Address);
                    callback_list.Remove(self232Address);
                }

                // Only the two error states and RS232_RESPONSED produce a callback; a full buffer
                // under any other state ends the command with no callback.
                if (state == DeviceBus.RS232CmdState.RS232_ERROR)
                {
                    _log.Info("Error to send command." + DeviceBus.RS232Bus.byte2str(mi.receivedData));
                    cb.Invoke(hash, 2, "Error to send command." + DeviceBus.RS232Bus.byte2str(mi.receivedData));
                }
                else if (state == DeviceBus.RS232CmdState.RS232_MONAD_ERROR)
                {
                    _log.Info(string.Format("Error to run command:{0}", DeviceBus.RS232Bus.byte2str(mi.receivedData)));
                    cb.Invoke(hash, 2, string.Format("Error to run command:{0}", DeviceBus.RS232Bus.byte2str(mi.receivedData)));
                }
                else if (state == DeviceBus.RS232CmdState.RS232_RESPONSED)
                {
                    string message;
                    // Reached only with a full buffer, since RS232_RESPONSED alone does not end
                    // the command; a decoded temperature is written into the caller's bufdata.
                    DeviceBus.RS232CmdState parseResult = ParseReceived(mi.receivedData, state, ref mi.buf, out message);
                    if (parseResult == DeviceBus.RS232CmdState.RS232_NORMAL)
                    {
                        _log.Info(string.Format("Run command OK. {0}", DeviceBus.RS232Bus.byte2str(mi.receivedData)));
                        cb.Invoke(hash, 0, string.Format("Run command OK. {0}", DeviceBus.RS232Bus.byte2str(mi.receivedData)));
                    }
                    else
                    {
                        _log.Info(string.Format("{0} {1}", message, DeviceBus.RS232Bus.byte2str(data)));
                        cb.Invoke(hash, 2, message);
                    }
                }
            }
        }
        /// <summary>
        /// Bitwise CRC-16 with initial value 0 and reflected polynomial 40961 (0xA001) over all
        /// bytes but the last two, which hold the CRC in both requests and replies. The register
        /// stays within 16 bits, so division and remainder by 256 split it into high and low bytes.
        /// </summary>
        private void GetCRC(byte[] data, out byte high, out byte low)
        {
            int crcvalue = 0;
            for (int i = 0; i < data.Length - 2; i++)
            {
                crcvalue ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crcvalue & 1) > 0)
                    {
                        crcvalue >>= 1;
                        crcvalue ^= 40961;
                    }
                    else
                        crcvalue >>= 1;
                }
            }
            high = (byte)(crcvalue / 256);
            low = (byte)(crcvalue % 256);
        }
        /// <summary>
        /// Returns RS232_NORMAL only when the CRC matches, status byte 6 is not 1 to 4, and bytes 8
        /// to 11 match neither error pattern; any such reply, including one to read or write, is
        /// decoded as a temperature. Needs at least 12 bytes.
        /// </summary>
        public DeviceBus.RS232CmdState ParseReceived(byte[] data, DeviceBus.RS232CmdState state, ref bufdata buff, out string message)
        {
            DeviceBus.RS232CmdState result = DeviceBus.RS232CmdState.RS232_NORMAL;
            byte high, low;
            GetCRC(data, out high, out low);
            if (data[data.Length - 2] != high || data[data.Length - 1] != low)
            {
                message = "Response CRC error";
                result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
            }
            else
            {
                if (data[6] == 1)
                {
                    message = "Monad:execute error.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else if (data[6] == 2)
                {
                    message = "Monad:time out.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else if (data[6] == 3)
                {
                    message = "Monad:out of memory.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else if (data[6] == 4)
                {
                    message = "Monad:system is busy.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else if (data[8] == 1 && data[9] == 6 && data[10] >= 128)
                {
                    message = "Monad:get temperature error.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else if (data[8] == 1 && data[9] == 26 && data[10] == 0xff && data[11] == 0xff)
                {
                    message = "Monad:set temperature error.";
                    result = DeviceBus.RS232CmdState.RS232_MONAD_ERROR;
                    return result;
                }
                else
                {
                    // Reverses SetTemp's encoding: the mask drops bit 15, SetTemp's start flag,
                    // and the rest is hundredths of a degree offset by 100. Bytes 0x32, 0xC8 give
                    // 13000, so 30.00; 0x27, 0x10 give 10000, so 0.00.
                    int val = ((data[10] & 0x7f) * 256 + data[11]);
                    double temp = val / 100.0 - 100;
                    if (buff != null)
                        buff.Val = temp.ToString("f2");
                    message = "";
                    result = DeviceBus.RS232CmdState.RS232_NORMAL;
                }
            }
            return result;
        }
    }
}
