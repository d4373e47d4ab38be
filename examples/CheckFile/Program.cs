using System;

using TELSALIA.ICAP.Client;

// Usage: CheckFile <server> <icap-path> <file>...
// Checks each file with the ICAP server and prints the file, the ICAP response line, IsViolation
// and ISTag.
namespace CheckFile {
    static class Program {
        static void Main(string[] args) {
            Factory factory = new Factory();
            IICAPSettings settings = factory.CreateSettings();
            settings.Server = args[0];
            settings.Path = args[1];
            IICAPClient client = factory.CreateClient();
            for (int i = 2; i < args.Length; i++) {
                IICAPResponse response = client.CheckFile(args[i], settings);
                Console.WriteLine("{0}\t{1}\tIsViolation={2}\tISTag={3}", args[i], response.ICAPResponseLine, response.IsViolation, response.ISTag);
            }
        }
    }
}
