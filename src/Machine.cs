/*
 * Runs the BASIC ROM on a CartridgeMachine and adds a TV tuner picture, keyboard key geometry,
 * hand-controller port bytes, a lamp level and XInput gamepad polling. RomBasic drives the machine
 * by queueing text and stepping cycles. Pump runs until queued input is consumed and the ROM is
 * ready for a command. Source import parses numbered lines, tokenizes them on a scratch machine
 * and builds a linked line image there. The image is swapped in only after the ROM accepts it.
 * WindowsGamepads turns pad state into the direction and button values that HandController.Encode
 * packs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Aquarius {
public sealed class RomBasic {
	readonly byte[] system, glyphs; public CartridgeMachine Machine { get; private set; }
	public Action<string, bool> Tape; public Func<string, byte[]> TapeRead; public Action Beep;
	public byte[] LastRecording;
	public RomBasic(byte[] rom, byte[] characters) { system = rom; glyphs = characters; Machine = Create(); }
	/// <summary>
	/// The callbacks read TapeRead and Tape when they fire, so handlers assigned later still apply;
	/// a recording is stored in LastRecording before Tape is told with true.
	/// </summary>
	CartridgeMachine Create() { return new CartridgeMachine(system, glyphs, null){ ReadTape=n=>TapeRead==null?null:TapeRead(n), RecordedTape=(n,b)=>{ LastRecording=b; if(Tape!=null)Tape(n,true);} }; }
	public string Source { get { return Machine.BasicSource; } }
	/// <summary>
	/// The 100-byte margin can make the difference negative, and the result is clamped to zero:
	/// 12000 - 11950 - 100 = -50 gives 0.
	/// </summary>
	public int Free { get { return Math.Max(0, Machine.Word(CartridgeMachine.TopMemory) - Machine.Word(0x38d6) - 100); } }
	public bool Running { get { return !Machine.ReadyForCommand; } }
	/// <summary>
	/// True only while the ROM waits for line input without being at the command prompt.
	/// </summary>
	public bool Waiting { get { return Machine.AtLineInput && !Machine.ReadyForCommand; } }
	public int CurrentLine { get { return Machine.Word(CartridgeMachine.LineNumber); } }
	/// <summary>
	/// Boot discards the old machine, then a queued carriage return is pumped for up to 12,000,000
	/// cycles.
	/// </summary>
	public void Boot(){ Machine=Create();Machine.QueueText("\r",true);Pump(Machine,12000000); }
	public void WarmReset() { Machine.WarmStart(); Pump(Machine, 12000000); }
	/// <summary>
	/// The argument is not used; each call steps 118,125 cycles, a tenth of 1,181,250.
	/// </summary>
	public void Tick(int ignored) { Machine.Step(1181250/10); }
	public void TypeCharacter(char c){ Machine.QueueText(c.ToString(),false); }
	public void Paste(string text) { Machine.QueueText(text, true); }
	public void Submit(string command) { Machine.QueueText(command + "\r", true); }
	/// <summary>
	/// Start 0 sends "RUN\r" and start 100 sends "RUN 100\r".
	/// </summary>
	public void Run(int start) { Submit("RUN" + (start > 0 ? " " + start : "")); }
	/// <summary>
	/// With message false nothing happens.
	/// </summary>
	public void Stop(bool message) { if(message)Machine.BreakBasic(); }
	public void Print(string text){}
	/// <summary>
	/// A thrown exception skips CommitSource, so the current machine stays in place.
	/// </summary>
	public void LoadSource(string source) { CommitSource(PrepareSource(source, System.Threading.CancellationToken.None, null)); }
	public CartridgeMachine PrepareSource(string source, System.Threading.CancellationToken cancellation, Action<string> progress)
	{
		var lines = new SortedDictionary<int, string>(); int n = 0;
		// n counts every physical row, blank ones too, so error messages point at the source row.
		foreach (string physical in source.Replace("\r", "").Split('\n')) { n++; cancellation.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(physical))continue;
			var match = System.Text.RegularExpressions.Regex.Match(physical, @"^\s*(\d+)\s*(.*)$");
			if(!match.Success||!int.TryParse(match.Groups[1].Value,out int line)||line<1||line>65529) throw new Exception("Use Aquarius line numbers 1..65529 (source row "+n+")."); string text=match.Groups[2].Value;
			// The check counts number, space and text, so "10 " plus 70 characters (73) is
			// rejected. A bare number removes an earlier entry, and a repeated number overwrites
			// it.
			if((line+" "+text).Length>72) throw new Exception("Aquarius BASIC lines must fit its 72-character input buffer (line "+line+")."); if(System.Linq.Enumerable.Any(text,c=>c>255)) throw new Exception("Line "+line+" contains characters outside the Aquarius 8-bit character set."); if(text.Length==0) lines.Remove(line); else lines[line]=text;
		}
		// Tokenize and install on a temporary machine; the current one is
		// only replaced once the whole program has been accepted by the ROM.
		var prepared=Create(); prepared.QueueText("\r",true); Pump(prepared,12000000); if(!prepared.ReadyForCommand) throw new Exception("The Aquarius ROM did not initialize.");
		// The same 100-byte margin as Free is held back below the top of memory.
		int start=prepared.Word(CartridgeMachine.ProgramStart), memoryLimit=prepared.Word(CartridgeMachine.TopMemory)-start-100;
		// Each record is a two-byte link, a two-byte line number, the tokens and a zero byte, so
		// body + 5 bytes. With start 1000 and a 10-byte body, next is 1015.
		int tokenized=0; var image=new List<byte>(); foreach(var l in lines){ cancellation.ThrowIfCancellationRequested(); var body=prepared.TokenizeStatement(l.Value); int address=start+image.Count,next=address+body.Length+5;
			// The extra 2 bytes reserve the two-zero end marker written after the last record.
			if(image.Count+body.Length+7>memoryLimit) throw new Exception("BASIC RAM is full at line "+l.Key+". The tokenized program needs at least "+(image.Count+body.Length+7).ToString("N0")+" bytes; "+memoryLimit.ToString("N0")+" bytes are available. Your previous program has been kept.");
			// Link and line number are stored low byte first; progress is reported every 50 lines
			// and at the last one.
			image.Add((byte)next);image.Add((byte)(next>>8));image.Add((byte)l.Key);image.Add((byte)(l.Key>>8));image.AddRange(body);image.Add(0);tokenized++; if(progress!=null&&(tokenized%50==0||tokenized==lines.Count))progress("Tokenized "+tokenized.ToString("N0")+" / "+lines.Count.ToString("N0")+" lines · "+image.Count.ToString("N0")+" bytes");
		}image.Add(0);image.Add(0); prepared.InstallProgram(image.ToArray()); Pump(prepared,12000000); if(!prepared.ReadyForCommand) throw new Exception("The Aquarius ROM could not finalize the imported program."); cancellation.ThrowIfCancellationRequested(); return prepared;
	}
	/// <summary>
	/// Only swaps machines; the argument is meant to come from PrepareSource.
	/// </summary>
	public void CommitSource(CartridgeMachine prepared){ Machine=prepared; }
	public void MountNative(byte[] bytes) { Machine.MountTape(bytes); Submit("CLOAD"); }
	/// <summary>
	/// Steps in 10,000-cycle chunks and returns silently at the limit, so callers check
	/// ReadyForCommand themselves.
	/// </summary>
	public static void Pump(CartridgeMachine m,int maxCycles){ for(int i=0;i<maxCycles;i+=10000){ m.Step(10000); if (m.PendingInput == 0 && m.ReadyForCommand) return; } }
}
public static class BroadcastTimeline {
	/// <summary>
	/// Negative seconds clamp to 0; 2.5 s at 30 fps over 40 frames gives 75 % 40 = 35.
	/// </summary>
	public static int FrameAt(double seconds, int count, double fps) { if (count <= 0 || fps <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return 0; return (int)(Math.Max(0, seconds) * fps % count); }
}
public sealed class TelevisionTuner {
	public static readonly string[] Channels = { "U", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13" };
	public int Position { get; private set; }
	/// <summary>
	/// Position 2 is channel "3", the one Aquarius reports.
	/// </summary>
	public TelevisionTuner() { Position = 2; }
	public bool Aquarius { get { return Position == 2; } }
	public string Channel { get { return Channels[Position]; } }
	public void Advance() { Position = (Position + 1) % Channels.Length; }
	public int[] Signal(int frame)
	{
		// The seed mixes frame and channel, and a per-pixel xorshift supplies grain.
		int[] pixels = new int[320 * 192]; uint noise = (uint)(frame * 747796405 + Position * 2891336453L + 1);
		// Positions 0, 3, 6, 9 and 12 show static instead of colour bars.
		bool noSignal = Position % 3 == 0;
		for (int y = 0; y < 192; y++) {
			double tear = Math.Sin(y * 0.075 + frame * 0.12 + Position) * 42;
			// 8 of every 61 rows shift by 75 and scroll 3 rows per frame.
			int roll = ((y + frame * 3) % 61) < 8 ? 75 : 0;
			for (int x = 0; x < 320; x++) {
				noise ^= noise << 13; noise ^= noise >> 17; noise ^= noise << 5; int grain = (int)(noise & 0xff);
				int r, g, b;
				if (noSignal) {
					// Grain 255 outside the dark band gives (765 + 120) / 4 = 221; 6 of every 67
					// rows use 18 instead.
					int level = ((grain * 3) + (((y + frame * 4) % 67) < 6 ? 18 : 120)) / 4; r = g = b = level;
				} else {
					int phase = (int)(x + tear + roll + frame * 4 + y * 0.6);
					r = (int)(127 + 100 * Math.Sin(phase * 0.031 + Position)); g = (int)(115 + 105 * Math.Sin(phase * 0.047 + y * 0.08 + 2)); b = (int)(125 + 110 * Math.Sin(phase * 0.037 - y * 0.05 + 4));
					// Keeps seven eighths of the colour and adds an eighth of grain.
					r = (r * 7 + grain) / 8; g = (g * 7 + grain) / 8; b = (b * 7 + grain) / 8;
					if ((y + frame * 2) % 83 < 5) { r /= 6; g /= 6; b /= 6; }
				}
				// Packs opaque ARGB.
				pixels[y * 320 + x] = unchecked((int)0xff000000) | (r << 16) | (g << 8) | b;
			}
		}
		return pixels;
	}
}
/// <summary>
/// Keys sit on a 21-unit pitch from each row offset. From row 2, keys after the first start 29
/// units in. Units are scaled by 1.65 and moved to 695,854: key "1" has left 72, so X = 695 + 21 ×
/// 1.65 = 729.65.
/// </summary>
public sealed class KeyCap { public string Text, Legend, ShiftLegend; public System.Drawing.RectangleF Top; public static List<KeyCap> Layout(){ string[][] rows=new string[][]{new string[]{"RESET","1","2","3","4","5","6","7","8","9","0","-","="},new string[]{"CTRL","Q","W","E","R","T","Y","U","I","O","P","/","BACK"},new string[]{"SHIFT","A","S","D","F","G","H","J","K","L",";",":"},new string[]{"SPACE","Z","X","C","V","B","N","M",",",".","RETURN"}};float[] offset={51,61,63,74};var result=new List<KeyCap>();for(int y=0;y<4;y++)for(int x=0;x<rows[y].Length;x++){string t=rows[y][x];bool wide=t=="SHIFT"||t=="SPACE"||t=="RETURN";float left=offset[y]+(y>=2&&x>0?29+(x-1)*21:x*21);string legend=t=="RESET"?"RST":t=="CTRL"?"CTL":t=="RETURN"?"RTN":t=="BACK"?"←":t=="/"?"↑":t;string shifted="";if(y==0&&x>0)shifted="!\"#$%&'()?_+"[x-1].ToString();if(t==";")shifted="@";if(t==":")shifted="*";if(t==",")shifted="<";if(t==".")shifted=">";result.Add(new KeyCap{Text=t,Legend=legend,ShiftLegend=shifted,Top=new System.Drawing.RectangleF(695+(left-51)*1.65f,854+y*21*1.1f,(wide?22:14)*1.65f,16.5f+y*.3f)});}return result;} }
// Hand controller port values for 16 directions and six buttons. Active bits are low.
public static class HandController {
	/// <summary>
	/// Index 0 is up and indices run clockwise, so 4 is right, as Direction computes them.
	/// </summary>
	public static readonly byte[] Directions = {0xfb,0xeb,0xe9,0xf9,0xfd,0xed,0xec,0xfc,0xfe,0xee,0xe6,0xf6,0xf7,0xe7,0xe3,0xf3};
	public static readonly byte[] Buttons = {0xbf,0x7b,0x5f,0xdf,0x7d,0x7e};
	public static byte Encode(int direction, int buttons)
	{
		// A negative direction leaves all bits high; each pressed button clears its bits with AND.
		byte result = direction < 0 ? (byte)0xff : Directions[direction & 15];
		for (int bit = 0; bit < 6; bit++) if ((buttons & (1 << bit)) != 0) result &= Buttons[bit];
		return result;
	}
	public static int Direction(double x, double y, double deadZone)
	{
		// Inside the dead zone there is no direction. Each index covers a 22.5° sector, so x = 1,
		// y = -1 gives 45 / 22.5 + .5 = 2.5, which floors to index 2.
		if (x * x + y * y < deadZone * deadZone) return -1;
		double angle = Math.Atan2(x, -y); if (angle < 0) angle += Math.PI * 2;
		return (int)Math.Floor(angle / (Math.PI / 8.0) + .5) & 15;
	}
}
public sealed class TouchLamp
{
	public int Level { get; private set; }
	public TouchLamp() { Level = 3; }
	/// <summary>
	/// Cycles 3, 0, 1, 2, 3.
	/// </summary>
	public void Touch() { Level = (Level + 1) & 3; }
	public void Set(int value) { Level = Math.Max(0, Math.Min(3, value)); }
	public string Name { get { return new[] { "OFF", "LOW", "MEDIUM", "HIGH" }[Level]; } }
}
public static class WindowsGamepads
{
	/// <summary>
	/// Fields follow the XInput state layout in order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] struct State { public uint Packet; public ushort Buttons; public byte LeftTrigger, RightTrigger; public short LX, LY, RX, RY; }
	[DllImport("xinput1_4.dll", EntryPoint="XInputGetState")] static extern uint Read14(uint index, out State state);
	[DllImport("xinput9_1_0.dll", EntryPoint="XInputGetState")] static extern uint Read9(uint index, out State state);
	/// <summary>
	/// 0 tries xinput1_4, 1 uses xinput9_1_0, 2 stops further attempts; this is shared by all
	/// players.
	/// </summary>
	static int api;
	public static bool Read(int player, out int direction, out int buttons, out bool start)
	{
		State state = new State(); direction=-1; buttons=0; start=false;
		// A nonzero result, such as for a disconnected pad, returns false.
		uint result; try { if(api==2) return false; if(api==1) result=Read9((uint)player,out state); else { try { result=Read14((uint)player,out state); } catch (DllNotFoundException) { api=1; result=Read9((uint)player,out state); } } } catch (DllNotFoundException) { api=2; return false; } catch (EntryPointNotFoundException) { api=2; return false; } if(result!=0)return false;
		// A pressed D-pad overrides the stick: x is right minus left, and y is down minus up,
		// matching the flipped stick Y.
		double x=state.LX/32767.0,y=-state.LY/32767.0; if ((state.Buttons&0x0f)!=0){ x=((state.Buttons&8)!=0?1:0)-((state.Buttons&4)!=0?1:0); y=((state.Buttons&2)!=0?1:0)-((state.Buttons&1)!=0?1:0); }
		// A, B, X, Y and the left and right shoulders map to button bits 0 to 5; 0x0010 is START.
		direction=HandController.Direction(x,y,.23); ushort[] bits={0x1000,0x2000,0x4000,0x8000,0x0100,0x0200}; for(int i=0;i<6;i++)if((state.Buttons&bits[i])!=0)buttons|=1<<i; start=(state.Buttons&0x0010)!=0; return true;
	}
}
}
