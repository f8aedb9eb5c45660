// A plain stand-in of the Monad temperature controller, not the device: it opens the device end of
// a virtual serial cable (the path given on the command line) and answers each frame it receives
// with a 14-byte reply carrying its current temperature.
using System;
using System.IO.Ports;

SerialPort port = new SerialPort(args[0], 9600, Parity.None);
port.Open();
// The driver's encoding, (°C + 100) * 100: 12500 is 25.00 °C.
int temperature = 12500;
byte[] frame = new byte[264];
int length = 0;
while (true)
{
    frame[length++] = (byte)port.ReadByte();
    // The 6-byte read and write frames carry command byte 0; the others give their length in byte 5.
    if (length < 6 || length < (frame[3] == 0 ? 6 : 8 + frame[5]))
        continue;
    byte function = length > 8 ? frame[8] : (byte)0;
    if (function == 0x1a)
        temperature = (frame[9] * 256 + frame[10]) & 0x7fff;
    byte[] reply = { 0x5a, 0x02, 0x02, frame[3], 0x00, 0x05, 0x00, 0x01, 0x01, function, (byte)(temperature / 256), (byte)(temperature % 256), 0, 0 };
    // CRC-16, polynomial 0xA001, initial value 0, over all but the last two bytes, high byte first.
    int crc = 0;
    for (int i = 0; i < reply.Length - 2; i++)
    {
        crc ^= reply[i];
        for (int j = 0; j < 8; j++)
            crc = (crc & 1) > 0 ? (crc >> 1) ^ 0xa001 : crc >> 1;
    }
    reply[12] = (byte)(crc / 256);
    reply[13] = (byte)(crc % 256);
    port.Write(reply, 0, reply.Length);
    length = 0;
}
