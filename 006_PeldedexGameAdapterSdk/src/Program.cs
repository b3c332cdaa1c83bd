// Runs the SDK command line and returns its exit code.
return Peldedex.GameAdapterSdk.SdkCommand.Run(args, Console.Out);
