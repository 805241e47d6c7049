using System;
using System.IO;
using ERacunLib;

namespace SignERacun
{
    class Program
    {
        // SignERacun invoice.xml SERIALNUMBER: writes the signed invoice to standard output.
        static void Main(string[] args)
        {
            string signedxml;
            // With fewer than two arguments this throws IndexOutOfRangeException and prints
            // nothing.
            ERacun.SignERacun(File.ReadAllText(args[0]), out signedxml, args[1]);
            Console.WriteLine(signedxml);
        }
    }
}
