// Stand-in for the device's remote config service (Contoso.RemoteConfigService.exe), built with mcs.
// Serves only -RESET_TO_DHCP: it reports the reset and changes no network setting of this machine.
using System;

class RemoteConfigServiceStandIn
{
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "-RESET_TO_DHCP")
        {
            Console.WriteLine("RemoteConfigService (stand-in): resetting the network configuration to DHCP.");
            return 0;
        }
        Console.Error.WriteLine("RemoteConfigService (stand-in): unknown arguments '{0}'", string.Join(" ", args));
        return 2;
    }
}
