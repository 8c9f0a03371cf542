/*
 * Registers dump writing to the folder in the first argument, then deliberately fails if the
 * second is "fail", otherwise frees.
 */
using System;
using BreakpadClientSharp;

Registrar.Register(args[0], info => Console.WriteLine("Crash reported, dump: " + info));
Console.WriteLine("Registered, dumps go to " + args[0]);
if (args.Length > 1 && args[1] == "fail")
{
    Console.WriteLine("Failing on purpose");
    Registrar.Fail();
}
else
{
    Registrar.Free();
    Console.WriteLine("Freed");
}
