using System;
using System.Threading;
using DeviceDriver;

// Does the host program's part: connects the driver with the connect string given on the
// command line, then sends each line of standard input (command word, then its parameters).
IModule module = Monad.CreateInstance();
if (!module.Connect(args[0]))
{
    Console.WriteLine($"Not connected to {args[0]}");
    return 1;
}
Console.WriteLine($"Connected to {args[0]}");

string line;
int number = 0;
while ((line = Console.ReadLine()) != null)
{
    number++;
    string[] words = line.Trim().Split(' ', 2);
    bufdata output = new bufdata();
    ManualResetEventSlim finished = new ManualResetEventSlim();
    string reply = "no callback";
    module.Send(number, words[0], words.Length > 1 ? words[1] : "", (hashID, result, message) =>
    {
        reply = $"result {result}, {message}";
        finished.Set();
    }, output);
    finished.Wait(TimeSpan.FromSeconds(5));
    Console.WriteLine($"{number}: {reply}, Val {output.Val}");
}
module.Disconnect();
return 0;
