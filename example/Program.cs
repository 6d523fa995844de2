// Boots RomBasic with a system ROM and a blank character set, loads a BASIC file, runs it for a few ticks,
// then prints its state, the screen's text rows and the listing.
using System;
using System.IO;
using System.Linq;
using Aquarius;

var basic = new RomBasic(File.ReadAllBytes(args[0]), new byte[2048]);
basic.Boot();
basic.LoadSource(File.ReadAllText(args[1]));
basic.Run(0);
for (int i = 0; i < 10; i++) basic.Tick(0);
Console.WriteLine($"Running: {basic.Running}, CurrentLine: {basic.CurrentLine}, Free: {basic.Free}");
for (int row = 0; row < 25; row++) {
	var text = new string(Enumerable.Range(0x3000 + row * 40, 40).Select(a => (char)(basic.Machine.Word(a) & 0xff)).ToArray()).TrimEnd();
	if (text.Length > 0) Console.WriteLine("| " + text);
}
Console.WriteLine(basic.Source);
