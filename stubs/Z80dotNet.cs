// Stand-in for the Z80dotNet CPU library, which no registry serves: only the members CartridgeMachine calls.
// Every instruction is executed by Debian's libz80ex (package libz80ex1); State reads and writes its registers.
using System;
using System.Runtime.InteropServices;

namespace Z80dotNet {
public sealed class State {
	readonly IntPtr cpu; internal State(IntPtr context) { cpu = context; }
	ushort Get(int register) { return Processor.z80ex_get_reg(cpu, register); } void Set(int register, ushort value) { Processor.z80ex_set_reg(cpu, register, value); }
	public ushort AF { get => Get(0); set => Set(0, value); }
	public ushort PC { get => Get(10); set => Set(10, value); }
	public ushort SP { get => Get(11); set => Set(11, value); }
}
public sealed class Processor {
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate byte MemoryRead(IntPtr cpu, ushort address, int m1, IntPtr data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate byte PortRead(IntPtr cpu, ushort port, IntPtr data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Write(IntPtr cpu, ushort address, byte value, IntPtr data);
	const string Library = "libz80ex.so.1";
	[DllImport(Library)] static extern IntPtr z80ex_create(MemoryRead mread, IntPtr d1, Write mwrite, IntPtr d2, PortRead pread, IntPtr d3, Write pwrite, IntPtr d4, IntPtr intread, IntPtr d5);
	[DllImport(Library)] static extern int z80ex_step(IntPtr cpu);
	[DllImport(Library)] static extern void z80ex_reset(IntPtr cpu);
	[DllImport(Library)] internal static extern ushort z80ex_get_reg(IntPtr cpu, int register);
	[DllImport(Library)] internal static extern void z80ex_set_reg(IntPtr cpu, int register, ushort value);
	// Fields keep the callbacks alive while libz80ex holds them.
	readonly MemoryRead memoryRead; readonly PortRead portRead; readonly Write memoryWrite, portWrite; readonly IntPtr cpu;
	public State Registers { get; private set; }
	public Processor(Func<int, byte> read, Action<int, byte> write, Func<int, byte> input, Action<int, byte> output)
	{
		memoryRead = (c, a, m, d) => read(a); memoryWrite = (c, a, v, d) => write(a, v); portRead = (c, p, d) => input(p); portWrite = (c, p, v, d) => output(p, v);
		cpu = z80ex_create(memoryRead, IntPtr.Zero, memoryWrite, IntPtr.Zero, portRead, IntPtr.Zero, portWrite, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); Registers = new State(cpu);
	}
	// One instruction; returns its T-states.
	public int Step() { return z80ex_step(cpu); }
	public void Reset() { z80ex_reset(cpu); }
}
}
