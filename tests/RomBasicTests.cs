/*
 * xUnit tests that boot the BASIC ROM read from system.rom beside the test binaries and drive it
 * through RomBasic. Ticks advances it in steps, and each test then checks prompt state, key
 * delivery, listing round-trips, refused listings, progress and cancellation, INPUT waits, tape
 * save and load, and warm reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Aquarius;
using Xunit;

public class RomBasicTests {
	static RomBasic Booted() { var basic = new RomBasic(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "system.rom")), null); basic.Boot(); return basic; }
	static void Ticks(RomBasic basic, int count) { for (int i = 0; i < count; i++) basic.Tick(0); }
	static string Lines(int count, string body) { return string.Join("\n", Enumerable.Range(1, count).Select(n => n + body)); }

	[Fact] public void BootsToThePrompt() { var basic = Booted(); Assert.False(basic.Running); Assert.Equal(0xffff, basic.CurrentLine); }

	[Fact] public void TypedKeysGoToWhoeverAsksAndPastedOnesWaitForThePrompt()
	{
		var basic = Booted(); basic.LoadSource("10 GOTO 10"); basic.Submit("RUN"); Ticks(basic, 2); Assert.True(basic.Running);
		// A typed key is taken by the running program's key check, so none is left pending.
		basic.TypeCharacter('X'); Ticks(basic, 1); Assert.Equal(0, basic.Machine.PendingInput);
		// "X\r\n" queues two keys, X and CR, which stay pending while the program runs.
		basic.Paste("X\r\n"); Ticks(basic, 2); Assert.Equal(2, basic.Machine.PendingInput);
		basic.Stop(true); Ticks(basic, 2); Assert.False(basic.Running); Assert.Equal(0, basic.Machine.PendingInput);
	}

	[Fact] public void ListingLoadsTokenizedAndReadsBackTheSame()
	{
		const string listing = "10 A=1:REM GOTO \"X\n20 DATA PRINT,\"A:B\":PRINT 2";
		var basic = Booted(); int free = basic.Free; basic.LoadSource(listing + "\r\n40 END\n40"); Assert.Equal(listing, basic.Source); Assert.True(basic.Free < free);
		// '=' becomes 0xB0 and REM 0x8E; GOTO after REM stays text.
		Assert.Equal(Encoding.Latin1.GetBytes("A\u00b01:\u008e GOTO"), basic.Machine.TokenizeStatement("A=1:REM GOTO"));
		// After DATA, PRINT stays text and the quoted colon does not end DATA. The bare colon
		// does, so '?' then becomes PRINT's token 0x95.
		Assert.Equal(Encoding.Latin1.GetBytes("\x83 PRINT,\"A:B\":\x95 2"), basic.Machine.TokenizeStatement("DATA PRINT,\"A:B\":? 2"));
	}

	[Fact] public void BadListingsAreRefusedKeepingTheOldProgram()
	{
		var basic = Booted(); basic.LoadSource("10 END");
		// Assert.Throws demands exactly Exception, not a subclass. After each refusal the earlier
		// program must remain.
		foreach (var source in new[] { "0 END", "65530 END", "PRINT", "10 " + new string('A', 70), "10 \u0100", Lines(600, " REM " + new string('X', 60)) }) Assert.Throws<Exception>(() => basic.LoadSource(source));
		Assert.Equal("10 END", basic.Source);
	}

	[Fact] public void ProgressIsReportedAndCancellationStops()
	{
		var basic = Booted(); var steps = new List<string>();
		// Sixty lines must report exactly two progress steps.
		basic.PrepareSource(Lines(60, " END"), CancellationToken.None, steps.Add); Assert.Equal(2, steps.Count);
		Assert.Throws<OperationCanceledException>(() => basic.PrepareSource("10 END", new CancellationToken(true), null));
	}

	[Fact] public void ProgramRunsWaitsAtInputAndStops()
	{
		var basic = Booted(); basic.LoadSource("10 INPUT A\n20 INPUT B\n30 END"); basic.Run(0); Ticks(basic, 3); Assert.True(basic.Waiting); Assert.Equal(10, basic.CurrentLine);
		basic.Submit("5"); Ticks(basic, 3); Assert.True(basic.Running); Assert.Equal(20, basic.CurrentLine);
		basic.Stop(true); Ticks(basic, 2); Assert.False(basic.Running);
		basic.Run(20); Ticks(basic, 3); Assert.Equal(20, basic.CurrentLine); basic.Submit("5"); Ticks(basic, 3); Assert.False(basic.Running);
	}

	[Fact] public void TapeSavesAndLoadsByName()
	{
		var saver = Booted(); saver.LoadSource("10 PRINT \"TAPE\""); string saved = null; saver.Tape = (name, done) => saved = name;
		// The recording holds the name padded to six characters at offset 13.
		saver.Submit("CSAVE \"DEMO\""); RomBasic.Pump(saver.Machine, 12000000); Assert.Equal("DEMO", saved); Assert.Equal("DEMO  ", Encoding.ASCII.GetString(saver.LastRecording, 13, 6));
		var loader = Booted(); var asked = new List<string>(); loader.TapeRead = name => { asked.Add(name); return saver.LastRecording; };
		loader.Submit("CLOAD \"DEMO\""); RomBasic.Pump(loader.Machine, 12000000); Assert.Equal(new[] { "DEMO" }, asked); Assert.Equal(saver.Source, loader.Source);
		// Mounting the recording directly must give the same program as CLOAD.
		var native = Booted(); native.MountNative(saver.LastRecording); RomBasic.Pump(native.Machine, 12000000); Assert.Equal(saver.Source, native.Source);
	}

	[Fact] public void MissingTapeIsAskedForOnceAndBreakGivesUp()
	{
		var basic = Booted(); int asked = 0; basic.TapeRead = name => { asked++; return null; };
		// With no tape found, CLOAD keeps running and the callback is asked only once.
		basic.Submit("CLOAD"); Ticks(basic, 3); Assert.True(basic.Running); Assert.Equal(1, asked);
		basic.Stop(true); Ticks(basic, 2); Assert.False(basic.Running);
	}

	/// <summary>
	/// A reset during a running loop stops it and keeps the listing.
	/// </summary>
	[Fact] public void WarmResetKeepsTheProgram() { var basic = Booted(); basic.LoadSource("10 GOTO 10"); basic.Run(0); Ticks(basic, 2); basic.WarmReset(); Assert.False(basic.Running); Assert.Equal("10 GOTO 10", basic.Source); }
}
