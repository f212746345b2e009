/*
 * Attaches a MemReader named by the first argument, splits the remaining arguments into hex
 * offsets and an optional =VALUE, and resolves the offset chain. It prints the resolved address
 * and the 4-byte value there, and when VALUE is given it writes it and reads it back. A failed
 * attach, resolution, read or write prints a message and returns 1.
 */
using System;
using System.Globalization;
using System.Linq;
using Core;

namespace Example
{
    /// <summary>
    /// Usage: Example TITLE OFFSET... [=VALUE]. The offsets are hex, the first relative to the
    /// attached module's base; the 4-byte value at the end of the chain is printed, and written
    /// first when =VALUE is given.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            MemReader reader = new MemReader(args[0]);
            if (reader.State != StateEnum.SUCCESS)
            {
                Console.WriteLine(reader.State);
                return 1;
            }
            // Only values[0] is used, and filtering keeps "=" arguments out of the hex parse.
            string[] values = args.Skip(1).Where(arg => arg.StartsWith("=")).ToArray();
            // Stripping "0x" lets "0x1A" and "1A" both parse as 26.
            ulong[] ptrlist = args.Skip(1).Where(arg => !arg.StartsWith("="))
                .Select(arg => ulong.Parse(arg.Replace("0x", ""), NumberStyles.HexNumber)).ToArray();
            // Only the first offset is rebased, so a base of 0x400000 plus 0x10 gives 0x400010.
            ptrlist[0] += reader.baseAddr;
            ulong address;
            byte[] buffer;
            int count = 0;
            if (!reader.MutiPtrToPtr(ptrlist, out address))
            {
                Console.WriteLine("pointer chain failed");
                return 1;
            }
            Console.WriteLine("address:0x{0:X}", address);
            if (!reader.MultiPtrRead(ptrlist, out buffer, 4, ref count))
            {
                Console.WriteLine("read failed");
                return 1;
            }
            Console.WriteLine("value:{0}", BitConverter.ToUInt32(buffer, 0));
            if (values.Length > 0)
            {
                // "=100" parses as decimal 100 once the "=" is dropped.
                buffer = BitConverter.GetBytes(uint.Parse(values[0].Substring(1)));
                uint written = 0;
                // The read-back uses the address resolved earlier rather than walking the chain
                // again.
                if (!reader.MultiPtrWrite(ptrlist, ref buffer, 4, ref count) || !reader.ReadUInt32(address, ref written, ref count))
                {
                    Console.WriteLine("write failed");
                    return 1;
                }
                Console.WriteLine("written:{0}", written);
            }
            return 0;
        }
    }
}
