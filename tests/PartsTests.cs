/*
 * xUnit tests for separate parts of the program, each checking a few inputs against expected
 * results: the tuner's channels and signal, timeline frames, keyboard layout, hand-controller
 * bytes and directions, the lamp's levels and gamepad reading.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Aquarius;
using Xunit;

public class PartsTests {
	[Fact] public void TunerStepsChannelsWithStaticOnEveryThird()
	{
		// grey holds when every value of Signal(1) has equal bytes 0, 1 and 2.
		var tuner = new TelevisionTuner(); Func<bool> grey = () => tuner.Signal(1).All(p => (p & 0xff) == (p >> 8 & 0xff) && (p & 0xff) == (p >> 16 & 0xff));
		Assert.True(tuner.Aquarius); Assert.Equal("3", tuner.Channel); Assert.False(grey());
		tuner.Advance(); Assert.True(grey());
		for (int i = 0; i < 10; i++) tuner.Advance(); Assert.Equal("U", tuner.Channel);
	}

	[Fact] public void TimelineWrapsAndAnswersZeroForBadInput()
	{
		// Two in-range cases, then a negative time, a NaN time and a zero second argument, all of
		// which must give 0.
		Assert.Equal(new[] { 6, 2, 0, 0, 0 }, new[] { (1.5, 10), (3, 10), (-1, 10), (double.NaN, 10), (1, 0) }.Select(v => BroadcastTimeline.FrameAt(v.Item1, v.Item2, 4)));
	}

	[Fact] public void KeyboardLayout()
	{
		var keys = KeyCap.Layout(); Assert.Equal(49, keys.Count); Assert.Equal(("RST", "!"), (keys[0].Legend, keys[1].ShiftLegend));
		Assert.Equal(695 + 41 * 1.65f, keys.Single(k => k.Text == "A").Top.X, 3); Assert.Equal(22 * 1.65f, keys.Single(k => k.Text == "RETURN").Top.Width, 3);
	}

	[Fact] public void HandControllerBytesAndDirections()
	{
		// The expected third byte is built by ANDing three masks.
		Assert.Equal(new[] { 0xff, 0xfb, 0xfb & 0xbf & 0x7b }, new[] { (-1, 0), (0, 0), (16, 3) }.Select(v => (int)HandController.Encode(v.Item1, v.Item2)));
		Assert.Equal(new[] { -1, 0, 4, 8, 12, 0 }, new[] { (.1, .1), (0, -1), (1, 0), (0, 1), (-1, 0), (-.01, -1) }.Select(v => HandController.Direction(v.Item1, v.Item2, .23)));
	}

	[Fact] public void TouchLampCycles()
	{
		var lamp = new TouchLamp(); Assert.Equal("HIGH", lamp.Name); lamp.Touch(); Assert.Equal("OFF", lamp.Name); lamp.Touch(); Assert.Equal("LOW", lamp.Name);
		lamp.Set(9); Assert.Equal(3, lamp.Level); lamp.Set(-2); Assert.Equal(0, lamp.Level);
	}

	/// <summary>
	/// SetPad is imported from a library named xinput1_4.dll; the test sets each pad's state
	/// through it before WindowsGamepads.Read.
	/// </summary>
	[DllImport("xinput1_4.dll")] static extern void SetPad(uint index, ushort buttons, short lx, short ly);
	[Fact] public void GamepadsAreRead()
	{
		SetPad(0, 0x1000 | 0x0200 | 0x0010 | 0x8 | 0x1, 0, -32767); Assert.True(WindowsGamepads.Read(0, out int direction, out int buttons, out bool start)); Assert.Equal((2, 33, true), (direction, buttons, start));
		SetPad(1, 0, 32767, 0); WindowsGamepads.Read(1, out direction, out buttons, out start); Assert.Equal((4, 0, false), (direction, buttons, start));
		SetPad(2, 0, 3000, 0); WindowsGamepads.Read(2, out direction, out _, out _); Assert.Equal(-1, direction);
		// Pad 3 was never set, and Read must return false for it.
		Assert.False(WindowsGamepads.Read(3, out _, out _, out _));
	}
}
