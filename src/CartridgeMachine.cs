/*
 * Emulates the computer around a Z80 core and drives its BASIC ROM from outside. Step runs the CPU
 * and, instead of letting the ROM's keyboard check run, hands queued keys to the ROM at that
 * routine's entry. Cassette port $FC is modelled in both directions: reads replay a mounted tape
 * as timed square waves, and writes are decoded back into bytes. Finished recordings are passed to
 * RecordedTape once the ROM is back at its command prompt. TokenizeStatement and BasicSource
 * convert between listing text and the token bytes in RAM, and the two share Literal's rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z80dotNet;

namespace Aquarius {
// The emulated computer: keys are fed at the ROM's KEYCHK routine, the cassette is on port $FC.
public sealed class CartridgeMachine {
	/// <summary>
	/// KeyCheck, KeyWait and Ready are ROM addresses the Step loop compares with PC. TopMemory,
	/// LineNumber and ProgramStart are RAM addresses of words the ROM keeps; LineNumber reads
	/// 0xffff at the command prompt.
	/// </summary>
	internal const int KeyCheck = 0x1e80, KeyWait = 0x1a33, Ready = 0x0402, TopMemory = 0x384b, LineNumber = 0x384d, ProgramStart = 0x384f;
	/// <summary>
	/// A keyword's index k is its token 0x80+k, so END is 0x80, DATA 0x83, REM 0x8E and PRINT 0x95.
	/// FindIndex takes the first match in this order.
	/// </summary>
	static readonly string[] Keywords = "END FOR NEXT DATA INPUT DIM READ LET GOTO RUN IF RESTORE GOSUB RETURN REM STOP ON LPRINT COPY DEF POKE PRINT CONT LIST LLIST CLEAR CLOAD CSAVE PSET PRESET SOUND NEW TAB( TO FN SPC( INKEY$ THEN NOT STEP + - * / ^ AND OR > = < SGN INT ABS USR FRE LPOS POS SQR RND LOG EXP COS SIN TAN ATN PEEK LEN STR$ VAL ASC CHR$ LEFT$ RIGHT$ MID$ POINT".Split(' ');
	// One cycle of the cassette's square wave in T-states: 1800 Hz for a 1 bit, 900 Hz for a 0 bit.
	const double One = 3579545 / 1800.0, Zero = 3579545 / 900.0;
	readonly byte[] system, characters, cartridge, ram = new byte[0x9000];
	/// <summary>
	/// keys holds characters with a flag saying whether they were pasted; recorded collects the
	/// bytes decoded from cassette output.
	/// </summary>
	readonly Processor cpu; readonly Queue<(char key, bool paste)> keys = new Queue<(char, bool)>(); readonly List<byte> recorded = new List<byte>();
	/// <summary>
	/// cycle is the kind of an unpaired wave cycle (-1 if none), and bits is -1 while waiting for a
	/// start bit. asked records that ReadTape was already called since the last line-input wait.
	/// </summary>
	long clock, lastRise; int outLevel, cycle = -1, bits = -1, shift; bool breakPending, asked;
	/// <summary>
	/// tapeStart stays -1 until the first port read. tapeBit counts 11-bit frames across all bytes,
	/// and bitStart is the T-state offset where that bit began.
	/// </summary>
	byte[] tape; long tapeStart; int tapeBit; double bitStart;
	public Func<string, byte[]> ReadTape; public Action<string, byte[]> RecordedTape;
	public bool AtLineInput { get; private set; }
	public int PendingInput { get { return keys.Count; } }
	public bool ReadyForCommand { get { return AtLineInput && Word(LineNumber) == 0xffff; } }
	public CartridgeMachine(byte[] rom, byte[] glyphs, byte[] cartridgeRom)
	{
		system = rom; characters = glyphs ?? new byte[2048]; cartridge = cartridgeRom ?? new byte[0];
		// Writes land only in 0x3000–0xBFFF. Only the port's low byte is checked. Input keeps bits
		// 1–7 set with the tape level in bit 0, and output passes on only bit 0.
		cpu = new Processor(Read, (a, v) => { if (a >= 0x3000 && a < 0xc000) ram[a - 0x3000] = v; }, p => (p & 0xff) == 0xfc ? (byte)(0xfe | CassetteIn()) : (byte)0xff, (p, v) => { if ((p & 0xff) == 0xfc) CassetteOut(v & 1); });
	}
	/// <summary>
	/// Below 0x2000 is system ROM, with 0xff past its length. 0x2000–0x2FFF reads 0xff.
	/// 0x3000–0xBFFF is RAM, and 0xC000 up is cartridge, with 0xff past its end.
	/// </summary>
	byte Read(int a) { return a < 0x2000 ? (a < system.Length ? system[a] : (byte)0xff) : a < 0x3000 ? (byte)0xff : a < 0xc000 ? ram[a - 0x3000] : a - 0xc000 < cartridge.Length ? cartridge[a - 0xc000] : (byte)0xff; }
	/// <summary>
	/// Little-endian: bytes 0x34 then 0x12 give 0x1234.
	/// </summary>
	public int Word(int a) { return Read(a) | Read(a + 1) << 8; }
	/// <summary>
	/// Six bytes read as characters with the padding spaces trimmed.
	/// </summary>
	string Name(int a) { return new string(Enumerable.Range(a, 6).Select(i => (char)Read(i)).ToArray()).Trim(); }
	public void Step(int cycles)
	{
		// The loop may overshoot the target by the last instruction's T-states. A key handed over
		// adds no clock.
		for (long end = clock + cycles; clock < end;) { var r = cpu.Registers; int pc = r.PC;
			// Reaching the wait resets asked, so a later CLOAD may ask for a tape again. A
			// recording is handed over only back at the command prompt, under the name stored at
			// 0x3851.
			if (pc == KeyWait) { AtLineInput = true; asked = false; if (ReadyForCommand && recorded.Count > 0) { var bytes = recorded.ToArray(); recorded.Clear(); if (RecordedTape != null) RecordedTape(Name(0x3851), bytes); } }
			// A break goes out at once and typed keys go to whoever polls, even a running program.
			// Pasted keys wait until the ROM has reached its line-input wait.
			if (pc == KeyCheck && (breakPending || keys.Count > 0 && (!keys.Peek().paste || AtLineInput))) {
				// Clearing AtLineInput after each key holds further pasted keys until the next
				// wait, one line at a time.
				int c = breakPending ? 3 : keys.Dequeue().key; breakPending = false; AtLineInput = false;
				// This performs the routine's RET without running it: the character goes into A,
				// flag bit 6 (Z on a Z80) is cleared, and the return address is popped.
				r.AF = (ushort)(c << 8 | r.AF & 0xbf); r.PC = (ushort)Word(r.SP); r.SP += 2; continue;
			}
			clock += cpu.Step();
		}
	}
	/// <summary>
	/// "A\r\nB\n" queues A, CR, B, CR.
	/// </summary>
	public void QueueText(string text, bool paste) { foreach (char c in text.Replace("\r\n", "\r").Replace('\n', '\r')) keys.Enqueue((c, paste)); }
	public void BreakBasic() { breakPending = true; }
	/// <summary>
	/// RAM is left untouched, so the BASIC program survives. SP comes from the word at TopMemory.
	/// </summary>
	public void WarmStart() { cpu.Reset(); AtLineInput = false; var r = cpu.Registers; r.SP = (ushort)Word(TopMemory); r.PC = Ready; }
	public byte[] TokenizeStatement(string text)
	{
		var body = new List<byte>(); bool quoted = false, rem = false, data = false;
		for (int i = 0; i < text.Length; i++) { char c = text[i]; int k = -1;
			// '?' becomes PRINT (index 21) but consumes one character; a matched keyword skips its
			// remaining letters.
			if (!Literal(c, ref quoted, ref rem, ref data)) k = c == '?' ? 21 : Array.FindIndex(Keywords, w => string.CompareOrdinal(text, i, w, 0, w.Length) == 0);
			if (k < 0) { body.Add((byte)c); continue; }
			// After REM (14) the rest of the line stays literal, and after DATA (3) it stays
			// literal up to the next unquoted ':'.
			body.Add((byte)(0x80 + k)); if (c != '?') i += Keywords[k].Length - 1; rem |= k == 14; data |= k == 3;
		}
		return body.ToArray();
	}
	// Keywords count outside quotes, not after REM, and after DATA only from the next ':' on.
	static bool Literal(int c, ref bool quoted, ref bool rem, ref bool data) { if (c == '"') quoted = !quoted; else if (!quoted && !rem) { if (c == ':') data = false; else return data; } return true; }
	public string BasicSource { get {
		var lines = new List<string>();
		// Each stored line is a next-line pointer, a line-number word and then bytes up to a 0. A
		// next pointer of 0 ends the walk.
		for (int a = Word(ProgramStart); Word(a) != 0; a = Word(a)) { var s = new StringBuilder(Word(a + 2) + " "); bool quoted = false, rem = false, data = false;
			for (int p = a + 4; Read(p) != 0; p++) { int b = Read(p);
				// Bytes at or above 0x80 but past the keyword list are appended as plain
				// characters.
				if (!Literal(b, ref quoted, ref rem, ref data) && b >= 0x80 && b - 0x80 < Keywords.Length) { s.Append(Keywords[b - 0x80]); rem |= b == 0x8e; data |= b == 0x83; continue; }
				s.Append((char)b);
			}
			lines.Add(s.ToString());
		}
		return string.Join("\n", lines);
	} }
	public void InstallProgram(byte[] program)
	{
		// The bytes must already hold the ROM's link words and terminators. If they run past RAM's
		// end, CopyTo throws ArgumentException.
		int start = Word(ProgramStart), end = start + program.Length; program.CopyTo(ram, start - 0x3000);
		// Each word gets the end address, low byte at a and high byte at a+1 (a-0x2fff is a+1
		// relative to RAM).
		foreach (int a in new[] { 0x38d6, 0x38d8, 0x38da }) { ram[a - 0x3000] = (byte)end; ram[a - 0x2fff] = (byte)(end >> 8); }
		// Pasted, so CLEAR runs only once the ROM waits for a line.
		QueueText("CLEAR\r", true);
	}
	/// <summary>
	/// Playback timing restarts from the first port read after mounting.
	/// </summary>
	public void MountTape(byte[] bytes) { tape = bytes; tapeStart = -1; tapeBit = 0; bitStart = 0; }
	// Each byte is a start bit 0, eight data bits (most significant first) and two stop bits 1; each bit two cycles.
	int CassetteIn()
	{
		// The name comes from 0x3857. A null result leaves no tape, and the next request waits for
		// the next line-input wait.
		if (tape == null && !asked) { asked = true; var found = ReadTape == null ? null : ReadTape(Name(0x3857)); if (found != null) MountTape(found); }
		if (tape == null) return 0; if (tapeStart < 0) tapeStart = clock;
		// Position comes from elapsed time, and tapeBit only moves forward. At 4000 T-states in,
		// the start bit 0 lasts 2 × 3977.27 = 7954.5, so the level is (4000 % 3977.27) < 1988.6,
		// which gives 1.
		for (long t = clock - tapeStart; ; tapeBit++) {
			// Past the last frame the tape unmounts and reads 0.
			if (tapeBit >= tape.Length * 11) { tape = null; return 0; }
			// j is 0 for the start bit, 1–8 for data bits with j=1 giving bit 7, and 9–10 for stop
			// bits.
			int j = tapeBit % 11; double period = j == 0 ? Zero : j > 8 || (tape[tapeBit / 11] >> (8 - j) & 1) != 0 ? One : Zero;
			if (t < bitStart + 2 * period) return (t - bitStart) % period < period / 2 ? 1 : 0;
			bitStart += 2 * period;
		}
	}
	// Rising edge to rising edge is one cycle; two like cycles make a bit, and bits after a start bit 0 make a byte.
	void CassetteOut(int level)
	{
		bool rise = level > outLevel; outLevel = level; if (!rise) return;
		// 2983 is midway between One (≈1988.6) and Zero (≈3977.3) T-states. Anything of 6000 or
		// more counts as a gap.
		long length = clock - lastRise; lastRise = clock; int kind = length < 2983 ? 1 : length < 6000 ? 0 : -1;
		// A mismatch or a gap starts pairing again from this cycle.
		if (kind < 0 || kind != cycle) { cycle = kind; return; } cycle = -1;
		// While no byte is open, 1-bit pairs such as leader and stop bits are ignored, and a 0-bit
		// pair starts a byte.
		if (bits < 0) { if (kind == 0) { bits = 0; shift = 0; } return; }
		// Data bits shift in most significant first. After eight the byte is stored and the
		// decoder waits for the next start bit.
		shift = shift << 1 | kind; if (++bits == 8) { recorded.Add((byte)shift); bits = -1; }
	}
}
}
