// The caller's part, as a COM client uses the library:
// Example <IP or COMn> <port or baud> <scaleType> [goods.xml] [--expanded] [--clear]
using System;
using System.IO;
using System.Linq;
using ZenreTix;

public static class Program
{
    public static int Main(string[] args)
    {
        int port, scaleType;
        // Exits with code 2 when there are fewer than three arguments or when the second or third
        // is not an integer. The second number is the TCP port or the baud rate, depending on the
        // first argument.
        if (args.Length < 3 || !int.TryParse(args[1], out port) || !int.TryParse(args[2], out scaleType))
        {
            Console.Error.WriteLine("usage: Example <IP or COMn> <port or baud> <scaleType> [goods.xml] [--expanded] [--clear]");
            return 2;
        }
        // The goods file is the first argument after the third that does not begin with "--". For
        // "goods.xml --clear" it is goods.xml; with only flags it stays null and nothing is
        // uploaded.
        string goodsFile = args.Skip(3).FirstOrDefault(a => !a.StartsWith("--"));

        IPrintingScale scale = new PrintingScale();
        int comNumber;
        // "COM3" gives comNumber 3 and a serial connection. Anything else, such as an IP address
        // or "COMx", falls through to TCP with the first argument as the host.
        if (args[0].StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(args[0].Substring(3), out comNumber))
        {
            scale.ConnectRS(comNumber, port, scaleType);
            Report(scale, "ConnectRS");
        }
        else
        {
            scale.ConnectTCP(args[0], port, scaleType);
            Report(scale, "ConnectTCP");
        }
        Console.WriteLine("Protocol: {0}", scale.Protocol);
        Console.WriteLine("IsDemo: {0}", scale.IsDemo);

        double weight = scale.Update();
        Report(scale, "Update");
        Console.WriteLine("Weight: {0}, stable: {1}, gross: {2}, units: {3}",
            weight, scale.CurrentStable(), scale.CurrentGross(), scale.CurrentUnitsOfMeasure());

        // The clear step runs before the upload, so with both --clear and a goods file the cleared
        // memory is then filled from the file.
        if (args.Contains("--clear"))
        {
            scale.ClearGoods();
            Report(scale, "ClearGoods");
        }
        if (goodsFile != null)
        {
            string goods = File.ReadAllText(goodsFile);
            if (args.Contains("--expanded"))
            {
                scale.UploadGoodsExpanded(goods, "");
                Report(scale, "UploadGoodsExpanded");
            }
            else
            {
                scale.UploadGoods(goods, "");
                Report(scale, "UploadGoods");
            }
        }

        // Errors are only printed by Report and never checked, so Disconnect always runs and the
        // program returns 0 even after a failed call.
        scale.Disconnect();
        Report(scale, "Disconnect");
        return 0;
    }

    /// <summary>
    /// Each call is followed at once by Report, so the error code and message it prints are the
    /// ones left by that call.
    /// </summary>
    private static void Report(IPrintingScale scale, string call)
    {
        Console.WriteLine("{0}: LastErrorCode {1} {2}", call, scale.LastErrorCode, scale.LastErrorMessageEng);
    }
}
