/*
 * Builds one synthetic memory image and two config files in a fresh temp folder, then runs each
 * command-line mode of test.Main against it and checks the printed text and return code. Helpers
 * write little-endian words into the image: Kv maps a kernel address to a file offset, R finds a
 * 24-byte record, and Paged makes a value reachable through a record and a page-table entry
 * address. Build runs once from the static initializer, and RunIn swaps the current folder and
 * Console.Out for each run.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program keeps its state in statics and reads config.txt from the current folder, so one
// image is built once (laid out as ../shared/image-layout.md says) and every test runs test.Main in it.
public class SecurityTests
{
	const uint P = 0x1000, K = 0x80000000;
	static readonly uint[] E = { 0x80100000, 0x80201000, 0x80202000, 0x80203000, 0x80204000 };
	static readonly DateTime Created = new DateTime(2005, 6, 1, 12, 0, 0);
	static FileStream f;
	static int rc;
	/// <summary>
	/// Static initializers run in textual order, so Build can only use P, K, E and Created because
	/// they are declared above this field.
	/// </summary>
	static readonly string Dir = Build();

	static void D(long off, uint v) { f.Seek(off, SeekOrigin.Begin); f.Write(BitConverter.GetBytes(v), 0, 4); }
	static void Str(long off, string s) { f.Seek(off, SeekOrigin.Begin); f.Write(Encoding.ASCII.GetBytes(s), 0, s.Length); }
	/// <summary>
	/// Record i starts 24 bytes after record i-1, from 0xEA9000 plus P.
	/// </summary>
	static long R(int i) { return 0xEA9000 + P + 24L * i; }
	/// <summary>
	/// Kernel addresses sit P bytes past their low bits: 0x80201000 lands at file offset 0x202000,
	/// the second column the AllProcesses test expects.
	/// </summary>
	static void Kv(uint va, uint v) { D(va - K + P, v); }

	// Writes v at VA va as it is reached through FindPFN: record frame's +4 holds va's PTE address.
	static void Paged(uint va, int frame, uint v)
	{
		// For 0xE1003010 this stores 0xC0000000 + 0x384 * 0x1000 + 3 * 4 = 0xC038400C, the address
		// the Pfn test prints.
		D(R(frame) + 4, 0xC0000000 + (va >> 22) * 0x1000 + ((va >> 12) & 0x3FF) * 4);
		D(frame * 0x1000L + (va & 0xFFF), v);
	}

	static string Build()
	{
		string dir = Path.Combine(Path.GetTempPath(), "security-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "config.txt"), "Public = 00001000\nRVA  = 00400000\nPsInitial = 000A0000\n");
		Directory.CreateDirectory(Path.Combine(dir, "big"));
		File.WriteAllText(Path.Combine(dir, "big", "config.txt"), "Public = 00001000\nRVA  = 00400000\nPsInitial = 000A0010\n");
		using (f = new FileStream(Path.Combine(dir, "image.raw"), FileMode.Create))
		{
			f.SetLength(0x2A00000);
			D(0x4A0000, E[0]);
			// The pointer at +140 of the first block leads to the list head written at 0x300004,
			// whose link goes to explorer.exe's +0x88.
			Kv(E[0] + 140, 0x80300000);
			D(0x300004, E[3] + 0x88);
			uint[] pid = { 4, 8, 600, 1500, 666 };
			string[] name = { "System", "smss.exe", "winlogon.exe", "explorer.exe", "rootkit.exe" };
			for (int i = 0; i < 5; i++)
			{
				Kv(E[i] + 0x84, pid[i]);
				Str(E[i] - K + P + 340, name[i]);
				// Only entries 0 through 2 get a forward link, so rootkit.exe at E[4] stays off
				// the list and the enumerated count is 4.
				if (i < 3) Kv(E[i] + 0x88, E[i + 1] + 0x88);
			}

			// hidden-process candidates: a listed one, an unlisted one, an Idle and another at 0x829Exxxx
			uint[] cand = { E[1], E[4], 0x829E1000, 0x829E2000 };
			for (int i = 0; i < 4; i++) { D(R(i + 1), cand[i]); D(R(i + 1) + 4, 0xC0300C00); }
			Str(0x29E1000 + 340, "Idle");
			Str(0x29E2000 + 340, "Strange");

			// explorer.exe's details
			uint e = E[3], token = 0xE1000028, uag = 0xE1002000, seg = 0xE1005000;
			Kv(e + 24, 0x600000);
			// Ticks are 100-nanosecond units, so the span from 1601 gives a Windows FILETIME that
			// is split into low and high words.
			long ft = (Created - new DateTime(1601, 1, 1)).Ticks;
			Kv(e + 112, (uint)ft);
			Kv(e + 116, (uint)(ft >> 32));
			Kv(e + 196, 0xE1003010);
			Paged(0xE1003010, 0x703, 0xABC000);
			D(R(0x703) + 20, 0x1234);
			// The low bits are set on purpose: the Process test expects the token printed as
			// 0xE1000028.
			Kv(e + 200, token + 3);
			Paged(token + 76, 0x701, 2);
			Paged(token + 104, 0x701, uag);
			uint[] sid = { 21, 111, 222, 333, 1001 };
			for (int i = 0; i < 5; i++) Paged(uag + 16 + 8 + 4 * (uint)i, 0x702, sid[i]);
			Kv(e + 276, 0xE1004000);
			Paged(0xE1004000 + 20, 0x704, seg);
			// The count is 3 while four page numbers follow, so the test can check that PAGE(3) is
			// not printed.
			Paged(seg + 4, 0x705, 3);
			for (uint i = 0; i < 4; i++) Paged(seg + 56 + 4 * i, 0x705, 0xA0 + i);
			D(0x600000, 0x610067);
			D(0x610000, 0x400067);
			D(0x610004, 0x401067);
			// This entry lacks the low flag bits that the others carry, and the test still expects
			// 0x402 from entry 511 but not 0x403 from entry 512.
			D(0x610008, 0xFFFFF000);
			D(0x610000 + 511 * 4, 0x402067);
			D(0x610000 + 512 * 4, 0x403067);

			// big/config.txt's list: a first entry and 100 more, past proctab's first 100 slots
			D(0x4A0010, 0x82000000);
			Kv(0x82000000 + 140, 0x80300100);
			D(0x300104, 0x82000000 + 100 * 0x1000 + 0x88);
			// Each of the 100 blocks links to the next one at 0x1000 further. The last block,
			// 0x82064000, is the one the head at 0x300104 points back to, which makes 101 entries
			// in all.
			for (uint i = 0; i < 100; i++) Kv(0x82000000 + i * 0x1000 + 0x88, 0x82000000 + (i + 1) * 0x1000 + 0x88);
		}
		return dir;
	}

	static string Run(params string[] args) { return RunIn(Dir, args); }

	static string RunIn(string dir, params string[] args)
	{
		TextWriter old = Console.Out;
		StringWriter sw = new StringWriter();
		// The folder is changed before output is captured so that a failing SetCurrentDirectory
		// leaves Console.Out untouched.
		Directory.SetCurrentDirectory(dir);
		Console.SetOut(sw);
		// rc keeps the exit code for the tests to assert, and finally restores the console even if
		// Main throws.
		try { rc = test.Main(args); }
		finally { Console.SetOut(old); }
		return sw.ToString();
	}

	[Fact]
	public void BannerAndHelp()
	{
		string o = Run();
		Assert.Equal(1, rc);
		Assert.Contains("Windows Memory Forensics Toolkit, Version .1", o);
		Assert.Contains("Try --help for more information.", o);

		o = Run("--help");
		Assert.Equal(0, rc);
		foreach (string c in new[] { "--allprocesses [image name]", "--hiddenprocesses [image name]", "--process [PID] [image name]", "--pfn [PFN_NUMBER] [image name]", "--allpages [image name]" })
			Assert.Contains(c, o);
	}

	[Fact]
	public void AllProcesses()
	{
		string o = Run("--allprocesses", "image.raw");
		Assert.Contains("0x80100000 System", o);
		Assert.Contains("0x80201000 0x202000 8 smss.exe", o);
		Assert.Contains("0x80202000 0x203000 600 winlogon.exe", o);
		Assert.Contains("0x80203000 0x204000 1500 explorer.exe", o);
		Assert.DoesNotContain("rootkit", o);
		Assert.Contains("Total number of enumerated processes [4]", o);

		o = RunIn(Path.Combine(Dir, "big"), "--allprocesses", "../image.raw");
		Assert.Contains("0x82064000 0x2065000 0 ", o);
		Assert.Contains("Total number of enumerated processes [101]", o);
	}

	[Fact]
	public void HiddenProcesses()
	{
		string o = Run("--hiddenprocesses", "image.raw");
		Assert.Contains("Process name [rootkit.exe", o);
		Assert.Contains("has EPROCESS block at 0x80204000", o);
		Assert.DoesNotContain("EPROCESS block at 0x80201000", o);
		Assert.DoesNotContain("829E1000", o);
		Assert.Contains("Additional analysis is needed for  829E2000", o);
		Assert.Contains("1 hidden process(es)", o);
	}

	[Fact]
	public void Process()
	{
		string o = Run("--process", "1500", "image.raw");
		Assert.Contains("0x80203000 0x204000 1500 explorer.exe", o);
		Assert.Contains("Object Table at 0xE1003010", o);
		Assert.Contains("Token_Address at 0xE1000028", o);
		Assert.Contains("User SID: S-1-x-21-111-222-333-1001", o);
		Assert.Contains("UTC-time of process inititation: " + Created, o);
		Assert.Contains("Directory Table Base at 0x600000", o);
		Assert.Contains("Handler Table at 0xABC000", o);
		Assert.Contains("Section Object at 0xE1004000", o);
		Assert.Contains("Segment address 0xE1005000", o);
		Assert.Contains("Number of page frames: 0x3", o);
		Assert.Contains("PAGE(0):0xA0, PAGE(1):0xA1, PAGE(2):0xA2, ", o);
		Assert.DoesNotContain("PAGE(3)", o);
		Assert.Contains("PDE(0): 0x610000 --> 0x400 0x401 0x402 ", o);
		Assert.DoesNotContain("0x403", o);

		Assert.Contains("Wrong process number!!!", Run("--process", "0", "image.raw"));
	}

	[Fact]
	public void Pfn()
	{
		string o = Run("--pfn", "703", "image.raw");
		Assert.Contains("VA of pfn at 0xC038400C", o);
		Assert.Contains("PFN NUMBER is 1234", o);
	}

	[Fact]
	public void AllPages()
	{
		string o = Run("--allpages", "image.raw");
		// Appending NewLine pins the PFN NUMBER value as the whole rest of the line, so 1234
		// cannot pass as a prefix of a longer number.
		Assert.Contains("PFN 2: VA of pfn at 0xC0300C00, PFN NUMBER is 0" + Environment.NewLine, o);
		Assert.Contains("PFN 703: VA of pfn at 0xC038400C, PFN NUMBER is 1234" + Environment.NewLine, o);
		Assert.Contains("PFN FF83: VA of pfn at 0x0, PFN NUMBER is 0" + Environment.NewLine, o);
	}

	[Fact]
	public void UnknownCommand()
	{
		Assert.Contains("command is not supported yet!!!", Run("--bogus", "image.raw"));
	}
}
