/*
 * Reads a raw memory image file and walks kernel structures in it by turning 32-bit virtual
 * addresses into file offsets. Main picks a command from the first argument, stores the image path
 * in nazwa_obrazu, and calls ReadParam to load puboffset, rva and psinitialsystemprocess from
 * config.txt before any walker runs; the walkers rely on these static fields together with
 * kerneloffset and pfndatabase. EnumPSLinkedList follows a linked list of process blocks and
 * records their addresses in proctab. The hidden-process scan in Main compares proctab against a
 * table of 24-byte records starting at pfndatabase. FindPFN, FindPTE and AllPages search or print
 * that same table, and FindPFN turns a page-table address into a frame index used to reach data
 * that is not reached by plain offset translation. Every number is read as a little-endian value
 * by reversing its bytes into a hex string and parsing it.
 */
using System;
using System.Text;
using System.Globalization;
using System.IO;

class test
{

   /// <summary>
   /// Subtracted from a virtual address before puboffset is added, giving the file offset; with
   /// puboffset 0x1000, address 0x81234000 maps to file offset 0x01235000.
   /// </summary>
   public static uint kerneloffset = 0x80000000;
   /// <summary>
   /// Address of record 0 of the 24-byte record table scanned by FindPFN, FindPTE, AllPages and the
   /// hidden-process scan; it becomes a file offset as pfndatabase + puboffset - kerneloffset.
   /// </summary>
   public static uint pfndatabase = 0x80ea9000;
   /// <summary>
   /// This field and the next two stay zero until ReadParam runs, so every command except --help
   /// calls ReadParam before walking the image.
   /// </summary>
   public static uint puboffset;
   public static uint rva;
   public static uint psinitialsystemprocess;
   /// <summary>
   /// Image path set by Main from the arguments; each reading method opens it again by this name.
   /// </summary>
   public static string nazwa_obrazu;
   /// <summary>
   /// Starts with 100 slots; written by EnumPSLinkedList when procnum is 0 and read by the
   /// hidden-process scan in Main.
   /// </summary>
   public static uint[] proctab = new uint[100];
   
   /// <summary>
   /// Takes three numbers from config.txt at fixed byte positions 9, 25 and 46, each exactly 8
   /// ASCII hex digits; characters that are not hex digits at those positions make uint.Parse
   /// throw. Always returns 0.
   /// </summary>
   public static int ReadParam() 
   {   

    
      
      FileStream fsource1 = new FileStream("config.txt",
      FileMode.Open, FileAccess.Read,FileShare.None);
      
      // One 8-byte buffer serves all three reads, each parsed before the next Seek.
      byte[] bytes = new byte[8];



      // Example: if characters 9 through 16 of the file are "0001F000", puboffset becomes 0x1F000.
      fsource1.Seek(9, SeekOrigin.Begin);
      fsource1.Read (bytes, 0, 8);

      string sResult = Encoding.ASCII.GetString(bytes);

      puboffset = uint.Parse(sResult, System.Globalization.NumberStyles.HexNumber);
      Console.WriteLine("Public Offset is 0x{0:X}", puboffset);

      fsource1.Seek(25, SeekOrigin.Begin);
      fsource1.Read (bytes, 0, 8);

      string dResult = Encoding.ASCII.GetString(bytes);

      rva = uint.Parse(dResult, System.Globalization.NumberStyles.HexNumber);
      Console.WriteLine("RVA is 0x{0:X}", rva);


      fsource1.Seek(46, SeekOrigin.Begin);
      fsource1.Read (bytes, 0, 8);

      string oResult = Encoding.ASCII.GetString(bytes);


      psinitialsystemprocess = uint.Parse(oResult, System.Globalization.NumberStyles.HexNumber);
      Console.WriteLine("PsInitial is 0x{0:X}", psinitialsystemprocess);

      fsource1.Close();

      Console.WriteLine("Params loaded!!!");

      return 0;


}


   /// <summary>
   /// With procnum 0 it prints every block reached by following forward links, stores their
   /// addresses in proctab and returns how many blocks were walked after the first. With any other
   /// procnum it walks the same list until a block's PID equals procnum, prints detail for that
   /// block and returns how many blocks came before it, or all walked blocks if none matches.
   /// </summary>
   public static int EnumPSLinkedList( uint procnum) 
   {

      FileStream fsource1 = new FileStream(nazwa_obrazu, FileMode.Open,
      FileAccess.Read, FileShare.None);
      FileInfo fileinfo = new FileInfo(nazwa_obrazu);

      long filesize = 0;

      filesize = fileinfo.Length;
      DateTime created = fileinfo.CreationTime;


      Console.WriteLine("File size is {0} bytes", filesize);
      Console.WriteLine("File was created {0} ", created);

      byte[] bytes = new byte[4];

      long offset;
      // rva + psinitialsystemprocess is used directly as a file offset, with no kerneloffset or
      // puboffset step; the dword there is the first block's address.
      offset = rva + psinitialsystemprocess;

      fsource1.Seek(offset, SeekOrigin.Begin);
      fsource1.Read(bytes, 0, 4);

      uint vptr_flink, vptr_head, vptr_physical;
      StringBuilder output = new StringBuilder();

      // Reversing the bytes reads them little-endian: bytes 00 70 AB 81 give "81AB7000" and so
      // 0x81AB7000.
      for (int i = 3; i >= 0; i--)
      {
         output.AppendFormat("{0:X2}", bytes[i]);
      }

      /* psactiveprocess HEAD */
      string result = output.ToString();
      vptr_flink = uint.Parse(result, System.Globalization.NumberStyles.HexNumber);

      /* physical adress of FLINK memer */
      offset = vptr_flink - kerneloffset + puboffset + 140;
      // The dword 140 bytes past the translated first address becomes vptr_physical, which the
      // next step translates again as a virtual address.
      fsource1.Seek(offset, SeekOrigin.Begin);
      fsource1.Read(bytes, 0, 4);

      StringBuilder output2 = new StringBuilder();
      
      for (int i = 3; i >= 0; i--)
      {
         output2.AppendFormat("{0:X2}", bytes[i]);
      }

      string result2 = output2.ToString();
      vptr_physical = uint.Parse(result2, System.Globalization.NumberStyles.HexNumber);

      Console.WriteLine("ProcessHead is located at 0x{0:X}", vptr_physical);

      /*ReadPtrValue*/
      /* SzukajAktywnychProcesow */
      offset = vptr_physical - kerneloffset + 4;

      // This translation subtracts kerneloffset but adds no puboffset; the dword 4 bytes in
      // becomes vptr_head, the link value at which the walk stops.
      fsource1.Seek(offset, SeekOrigin.Begin);
      fsource1.Read(bytes, 0, 4);
      
      StringBuilder output3 = new StringBuilder();
      
      for (int i = 3; i >= 0; i--)
      {
         output3.AppendFormat("{0:X2}", bytes[i]);
      }


      string result3 = output3.ToString();
      vptr_head = uint.Parse(result3, System.Globalization.NumberStyles.HexNumber);
      
      Console.WriteLine("A VA of the first process 0x{0:X}", vptr_flink);
      Console.WriteLine("A VA of the last  process 0x{0:X}", vptr_head);

      int k = 0; // liczba znalezionych procesow

      /* enumerate all processes */

      if (procnum==0)
      {

	      Console.WriteLine("===================================================");
	      Console.WriteLine("VA        |Physical |PID |Name");
	      Console.WriteLine("===================================================");
      
	      // Links point 0x88 bytes into each block, so the walk starts at the first block's link
	      // and subtracts 0x88 to get each block's base.
	      uint ptr_flink = vptr_flink + 0x88;
      
	      byte[] bytes2 = new byte[4];

	      Console.WriteLine("0x{0:X} System", vptr_flink); 
	      // Slot 0 holds the first entry, and walked entries go to slots 1 and above. proctab is
	      // doubled whenever it would not keep the two slots past the last entry that the
	      // hidden-process scan reads.
	      proctab[0] = vptr_flink;
	      
	      // Ends only when a link read from the image equals vptr_head; a list that never reaches
	      // that value keeps the loop running.
	      while (ptr_flink != vptr_head)
	      {
		      // Reads the forward link stored at the current link's address, which moves ptr_flink
		      // to the next block.
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset), SeekOrigin.Begin);
		      fsource1.Read(bytes, 0, 4);

		      StringBuilder output4 = new StringBuilder();

		      for (int i = 3; i >= 0; i--)
		      {
			      output4.AppendFormat("{0:X2}", bytes[i]);
		      }

		      string result4 = output4.ToString();
		      ptr_flink = uint.Parse(result4, System.Globalization.NumberStyles.HexNumber);
	
		      // The PID lies at base + 0x84, written here as link - 0x88 + 0x84.
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset - 0x88 + 0x84), SeekOrigin.Begin);
		      fsource1.Read(bytes2, 0, 4);

		      StringBuilder output5 = new StringBuilder();

		      for (int i = 3; i >= 0; i--)
		      {
			      output5.AppendFormat("{0:X2}", bytes2[i]);
		      }

		      string result5 = output5.ToString();
		      uint pid = uint.Parse(result5, System.Globalization.NumberStyles.HexNumber);

		      /* process name */
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset + 340 -0x88) , SeekOrigin.Begin);
		      // The name is a fixed 15 bytes decoded as ASCII, so bytes after a shorter name,
		      // zeros included, stay in the string.
		      byte[] bytes3 = new byte[15];
		      fsource1.Read(bytes3, 0, 15);
		      string process_name = Encoding.ASCII.GetString(bytes3);

		      // Columns: block virtual address, its file offset, PID, then the name.
		      Console.Write("0x{0:X} 0x{1:X} {2} ", (ptr_flink-0x88), (ptr_flink - kerneloffset + puboffset - 0x88), pid); 

		      Console.WriteLine(process_name);	
		      
		      uint adr_virtual;
		      adr_virtual = ptr_flink-0x88;
		      if (k+4 > proctab.Length) Array.Resize(ref proctab, proctab.Length*2);
		      // Walked blocks go to slot k+1: after three blocks slots 1 to 3 are filled, k is 3
		      // and the total printed is 4.
		      proctab[k+1]=adr_virtual;
		      k++;
	      }
		      fsource1.Close();
		      Console.WriteLine("Total number of enumerated processes [{0}]", k+1);

      }
      else
      {

	      Console.WriteLine("Looking for process number ... {0}", procnum);      
	      Console.WriteLine("===================================================");
	      Console.WriteLine("VA        |Physical |PID |Name");
	      Console.WriteLine("===================================================");
      
	      // Same walk as above, but output and detail happen only for the block whose PID matches.
	      uint ptr_flink = vptr_flink + 0x88;
      
	      byte[] bytes2 = new byte[4];
	      
	      while (ptr_flink != vptr_head)
	      {
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset), SeekOrigin.Begin);
		      fsource1.Read(bytes, 0, 4);

		      StringBuilder output4 = new StringBuilder();

		      for (int i = 3; i >= 0; i--)
		      {
			      output4.AppendFormat("{0:X2}", bytes[i]);
		      }

		      string result4 = output4.ToString();
		      ptr_flink = uint.Parse(result4, System.Globalization.NumberStyles.HexNumber);
	
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset - 0x88 + 0x84), SeekOrigin.Begin);
		      fsource1.Read(bytes2, 0, 4);

		      StringBuilder output5 = new StringBuilder();

		      for (int i = 3; i >= 0; i--)
		      {
			      output5.AppendFormat("{0:X2}", bytes2[i]);
		      }

		      string result5 = output5.ToString();
		      uint pid = uint.Parse(result5, System.Globalization.NumberStyles.HexNumber);

		      /* process name */
		      fsource1.Seek((ptr_flink - kerneloffset + puboffset + 340 -0x88) , SeekOrigin.Begin);
		      byte[] bytes3 = new byte[15];
		      fsource1.Read(bytes3, 0, 15);
		      string process_name = Encoding.ASCII.GetString(bytes3);	

		      // On a match the break at the end of this block leaves the loop before k++, so k
		      // counts only blocks passed before it.
		      if (pid == procnum)
		      {

		     	Console.Write("0x{0:X} 0x{1:X} {2} ", (ptr_flink-0x88), (ptr_flink - kerneloffset + puboffset - 0x88), pid); 

		     	Console.WriteLine(process_name);
		      	
		      	/* detail information */
		      
		      	Console.WriteLine("");
		      	Console.WriteLine("Detailed information:");
		      	Console.WriteLine("================================================================");
		      	Console.WriteLine("");
		      
		      	// The object table pointer is read from base + 196 and translated further below.
		      	fsource1.Seek((ptr_flink - kerneloffset + puboffset - 0x88 + 196), SeekOrigin.Begin);
		      
		      
		      	byte[] bytes4 = new byte[4];
		      	fsource1.Read(bytes4, 0, 4);

		      	StringBuilder output6 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output6.AppendFormat("{0:X2}", bytes4[i]);
		      	}

		      	string result6 = output6.ToString();
		      	

		      	/* Object Table */
		      	uint objtab;
		      	objtab = uint.Parse(result6, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Object Table at 0x{0:X}", objtab);

			/* token */
		      	fsource1.Seek((ptr_flink - kerneloffset + puboffset - 0x88 + 200), SeekOrigin.Begin);
		      	byte[] bytes5 = new byte[4];
		      	fsource1.Read(bytes5, 0, 4);

		      	StringBuilder output7 = new StringBuilder();

		      	// Bytes 3 to 1 are copied as they are and byte 0 keeps its high nibble, with a low
		      	// nibble above 7 turned into 8 and any other into 0; this clears the low three
		      	// bits, so 0x4D becomes 0x48 and 0x45 becomes 0x40.
		      	for (int i = 3; i >= 1; i--)
		      	{
			      output7.AppendFormat("{0:X2}", bytes5[i]);
		      	}

		      	if ( (bytes5[0] & 0x0F) >7 ) {

			      output7.AppendFormat("{0:X2}", ((bytes5[0] >> 4)*16+8) );
		      	}
		      	else
		      	{
			      output7.AppendFormat("{0:X2}", ((bytes5[0] >> 4)*16) );
		      	}

		      	string result7 = output7.ToString();
		      	uint token_address;
		      	token_address = uint.Parse(result7, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Token_Address at 0x{0:X}", token_address);



		      	/* convert token address to  physical adress */
		      	uint pdindex = token_address >> 22;
		      	// The address is split into a 10-bit directory index, a 10-bit table index and a
		      	// 12-bit byte offset.
		      	uint ptindex = (token_address & 0x003FF000) >> 12;
		      	uint byteinpage = token_address & 0x00000FFF;

		      	// Example: 0x81234567 gives pdindex 0x204, ptindex 0x234, byteinpage 0x567 and dbr
		      	// 0xC02048D0; FindPFN looks for a record whose dword at +4 equals dbr.
		      	uint dbr = 0xC0000000+(pdindex*0x1000)+(ptindex*0x4);


		      	// Closed first because FindPFN opens the image with FileShare.None, and that open
		      	// fails while this stream, also opened with FileShare.None, is still held.
		      	fsource1.Close();
		      	int g=0;

		      	g=FindPFN(dbr);

			FileStream fsource3 = new FileStream(nazwa_obrazu, FileMode.Open,
		      	FileAccess.Read, FileShare.None);

		      	uint real = (uint)g;		      
		      	// Frame index times 0x1000 plus the in-page offset is used directly as a file
		      	// offset; frame 0x1A2 with byteinpage 0x567 gives 0x1A2567.
		      	uint real_frame  = (real*0x1000)+byteinpage;

			/* NtOpenProcess etc */
		      	fsource3.Seek(real_frame+92, SeekOrigin.Begin);
		      	byte[] bytes6 = new byte[4];
		      	fsource3.Read(bytes6, 0, 4);

		      	StringBuilder output8 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output8.AppendFormat("{0:X2}", bytes6[i]);
		      	}

		      	string result8 = output8.ToString();
		      	uint nt_op;
		      	nt_op = uint.Parse(result8, System.Globalization.NumberStyles.HexNumber);

			/* UAC */
		      	fsource3.Seek(real_frame+76, SeekOrigin.Begin);
		      	// The dword at +76 becomes uac, later used as a count of 8-byte steps into the
		      	// table found below.
		      	byte[] bytes7 = new byte[4];
		      	fsource3.Read(bytes7, 0, 4);

		      	StringBuilder output10 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output10.AppendFormat("{0:X2}", bytes7[i]);
		      	}

		      	string result10 = output10.ToString();
		      	uint uac;
		      	uac = uint.Parse(result10, System.Globalization.NumberStyles.HexNumber);

			/* aktualizacja dbr */
		      	fsource3.Seek(real_frame+104, SeekOrigin.Begin);
		      	// The dword at +104 replaces dbr and goes through the same split and FindPFN
		      	// lookup.
		      	byte[] bytes8 = new byte[4];
		      	fsource3.Read(bytes8, 0, 4);

		      	StringBuilder output11 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output11.AppendFormat("{0:X2}", bytes8[i]);
		      	}
		      	string result11 = output11.ToString();
		      	dbr = uint.Parse(result11, System.Globalization.NumberStyles.HexNumber);

			/* convert  table to  physical adress */
		      	uint pdindex2 = dbr >> 22;
		      	uint ptindex2 = (dbr & 0x003FF000) >> 12;
		      	uint byteinpage2 = dbr & 0x00000FFF;

		      	uint dbr2 = 0xC0000000+(pdindex2*0x1000)+(ptindex2*0x4);


		      	fsource3.Close();
		      	int g2=0;

		      	// FindPFN returns 0 when no record matches, which puts real_frame2 in the first
		      	// page of the image.
		      	g2=FindPFN(dbr2);
			uint real2 = (uint)g2; 

			uint real_frame2  = (real2*0x1000)+byteinpage2;

			/* get user SID */
			FileStream fsource4 = new FileStream(nazwa_obrazu, FileMode.Open,
		      	FileAccess.Read, FileShare.None);

			// Reads 28 bytes at real_frame2 + uac*8; uac 3 adds 24. The dwords at +8, +12, +16,
			// +20 and +24 are printed in that order.
			fsource4.Seek(real_frame2+(uac*8), SeekOrigin.Begin);
		      	byte[] bytes02 = new byte[4*7];
			fsource4.Read(bytes02, 0, 4*7);
			
			StringBuilder output02 = new StringBuilder();
			StringBuilder output03 = new StringBuilder();
			StringBuilder output04 = new StringBuilder();
			StringBuilder output05 = new StringBuilder();
			StringBuilder output06 = new StringBuilder();

			// Each loop reverses one 4-byte group of the 28 bytes.
			for (int i = 3; i >= 0; i--)
		      	{
			      output02.AppendFormat("{0:X2}", bytes02[i+24]);
		      	}
		      	for (int i = 3; i >= 0; i--)
		      	{
			      output03.AppendFormat("{0:X2}", bytes02[i+20]);
		      	}
		      	for (int i = 3; i >= 0; i--)
		      	{
			      output04.AppendFormat("{0:X2}", bytes02[i+16]);
		      	}
		      	for (int i = 3; i >= 0; i--)
		      	{
			      output05.AppendFormat("{0:X2}", bytes02[i+12]);
		      	}
		      	for (int i = 3; i >= 0; i--)
		      	{
			      output06.AppendFormat("{0:X2}", bytes02[i+8]);
		      	}

		      	string result02 = output02.ToString();
		      	uint sid02;
		      	sid02 = uint.Parse(result02, System.Globalization.NumberStyles.HexNumber);

		      	string result03 = output03.ToString();
		      	uint sid03;
		      	sid03 = uint.Parse(result03, System.Globalization.NumberStyles.HexNumber);

		      	string result04 = output04.ToString();
		      	uint sid04;
		      	sid04 = uint.Parse(result04, System.Globalization.NumberStyles.HexNumber);

		      	string result05 = output05.ToString();
		      	uint sid05;
		      	sid05 = uint.Parse(result05, System.Globalization.NumberStyles.HexNumber);

		      	string result06 = output06.ToString();
		      	uint sid06;
		      	sid06 = uint.Parse(result06, System.Globalization.NumberStyles.HexNumber);
			
			Console.WriteLine("User SID: S-1-x-{0}-{1}-{2}-{3}-{4}", sid06, sid05, sid04, sid03, sid02);
		      	
		      	/* creation time */
			fsource4.Seek(ptr_flink - kerneloffset + puboffset - 0x88 + 112, SeekOrigin.Begin);
			// An 8-byte little-endian count read from base + 112.
			byte[] bytes_created = new byte[8];
			fsource4.Read(bytes_created, 0, 8);

		      	StringBuilder output_created = new StringBuilder();

		      	for (int i = 7; i >= 0; i--)
		      	{
			      output_created.AppendFormat("{0:X2}", bytes_created[i]);
		      	}


		      	string result_created = output_created.ToString();
		      	
			long createdtime;
			createdtime = long.Parse(result_created, System.Globalization.NumberStyles.HexNumber);
			// The count is treated as 100-nanosecond units after this base; DateTime ticks use the
			// same unit, so adding the base's Ticks gives the moment to print.
			DateTime date1 = new DateTime (1601,1,1,0,0,0,0);
        		long AddingTicks = date1.Ticks;
        		long created_ticks = createdtime+AddingTicks;
        		DateTime date2 = new DateTime(created_ticks);
			Console.WriteLine("UTC-time of process inititation: {0} ", date2);






		      	// dtb is read from base + 24 and later used directly as a file offset in the
		      	// directory walk.
		      	fsource4.Seek(ptr_flink - kerneloffset + puboffset - 0x88 + 24, SeekOrigin.Begin);
		      	byte[] bytes9 = new byte[4];
		      	fsource4.Read(bytes9, 0, 4);

		      	StringBuilder output9 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output9.AppendFormat("{0:X2}", bytes9[i]);
		      	}


		      	string result9 = output9.ToString();
		      	
		      	/* Directory Table Base */
		      	uint dtb;
		      	dtb = uint.Parse(result9, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Directory Table Base at 0x{0:X}", dtb);
		      	
		      	/* convert object table to  physical adress */
		      	uint pdindex3 = objtab >> 22;
		      	uint ptindex3 = (objtab & 0x003FF000) >> 12;
		      	uint byteinpage3 = objtab & 0x00000FFF;



		      	// objtab goes through the same split and FindPFN lookup; the dword at the
		      	// resulting offset is printed as ht.
		      	uint dbr3 = 0xC0000000+(pdindex3*0x1000)+(ptindex3*0x4);



		      	fsource4.Close();
		      	int g3=0;
		      	g3=FindPFN(dbr3);
		      	FileStream fsource5 = new FileStream(nazwa_obrazu, FileMode.Open,
		      	FileAccess.Read, FileShare.None);

		      	fsource5.Seek(g3*0x1000+byteinpage3, SeekOrigin.Begin);
		      	byte[] bytes10 = new byte[4];
		      	fsource5.Read(bytes10, 0, 4);

		      	StringBuilder output12 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output12.AppendFormat("{0:X2}", bytes10[i]);
		      	}

		      	string result12 = output12.ToString();
		      	
		      	/* Handler Table */
		      	uint ht;
		      	ht = uint.Parse(result12, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Handler Table at 0x{0:X}", ht);

			/* section object */
			fsource5.Seek(ptr_flink - kerneloffset + puboffset - 0x88 + 276, SeekOrigin.Begin);
		      	// The section object pointer is read from base + 276.
		      	byte[] bytes67 = new byte[4];
		      	fsource5.Read(bytes67, 0, 4);

		      	StringBuilder output17 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output17.AppendFormat("{0:X2}", bytes67[i]);
		      	}

		      	string result17 = output17.ToString();
		      	
		      	uint section_object;
			section_object = uint.Parse(result17, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Section Object at 0x{0:X}", section_object);


		      	/* convert sectionobject to  physical adress */
		      	uint pdindex7 = section_object >> 22;
		      	uint ptindex7 = (section_object & 0x003FF000) >> 12;
		      	uint byteinpage7 = section_object & 0x00000FFF;

		      	uint dbr7 = 0xC0000000+(pdindex7*0x1000)+(ptindex7*0x4);


		      	fsource5.Close();
		      	int g4=0;

		      	g4=FindPFN(dbr7);
		      	FileStream fsource6 = new FileStream(nazwa_obrazu, FileMode.Open,
		      	FileAccess.Read, FileShare.None);

		      	// The dword at +20 of the translated section object becomes segment2, translated
		      	// in turn below.
		      	fsource6.Seek(g4*0x1000+byteinpage7+20, SeekOrigin.Begin);
		      	byte[] bytes68 = new byte[4];
		      	fsource6.Read(bytes68, 0, 4);

		      	StringBuilder output18 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output18.AppendFormat("{0:X2}", bytes68[i]);
		      	}

		      	string result18 = output18.ToString();
		      	
		      	uint segment2;
			segment2 = uint.Parse(result18, System.Globalization.NumberStyles.HexNumber);
		      	Console.WriteLine("Segment address 0x{0:X}", segment2);

			fsource6.Close();
			




		      	/* segment 2 */

		      	uint pdindex6 = segment2 >> 22;
		      	uint ptindex6 = (segment2 & 0x003FF000) >> 12;
		      	uint byteinpage6 = segment2 & 0x00000FFF;

		      	uint dbr6 = 0xC0000000+(pdindex6*0x1000)+(ptindex6*0x4);


		      	int g5=0;
		      	g5=FindPFN(dbr6);

		      	FileStream fsource7 = new FileStream(nazwa_obrazu, FileMode.Open,
		      	FileAccess.Read, FileShare.None);


			// The dword at +4 is parsed as int, so a value with its top bit set comes out negative
			// and the loop below runs zero times.
			fsource7.Seek(g5*0x1000+byteinpage6+4, SeekOrigin.Begin);
		      	byte[] bytes68x = new byte[4];
		      	fsource7.Read(bytes68x, 0, 4);

		      	StringBuilder output118 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output118.AppendFormat("{0:X2}", bytes68x[i]);
		      	}

		      	string result118 = output118.ToString();
		      	
		      	int no_pages;
			no_pages = int.Parse(result118, System.Globalization.NumberStyles.HexNumber);
		      	
			Console.WriteLine("Information extracted from subsection structures of Control Area");
			Console.WriteLine("================================================================");
			Console.WriteLine("Number of page frames: 0x{0:X}", no_pages);

			uint bytecontigpage;
			// Entry xx is read from +56 + 4*xx of the translated segment, so entry 2 comes from
			// +64.
			bytecontigpage= (uint)(g5*0x1000+byteinpage6+56);
		      	byte[] bytes91 = new byte[4];

			for (int xx=0; xx<no_pages; xx++)
			{

			fsource7.Seek(bytecontigpage, SeekOrigin.Begin);
		      	fsource7.Read(bytes91, 0, 4);

		      	StringBuilder output112 = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      output112.AppendFormat("{0:X2}", bytes91[i]);
		      	}

		      	string result112 = output112.ToString();
		      	uint   subsection;
			subsection = uint.Parse(result112, System.Globalization.NumberStyles.HexNumber);



		      	Console.Write("PAGE({1:X}):0x{0:X}, ", subsection, xx);
		
			bytecontigpage=bytecontigpage+4;

			}

			/* Page Directory */
			Console.WriteLine("");
			Console.WriteLine("Page frames extracted from Page Directory {0:X}", dtb);
			Console.WriteLine("================================================================");






			byte[] bytekeypde = new byte[4];
			byte[] bytekeypte = new byte[4];

			uint nastpxx = 0;
			uint newpfndbpx = 0;

			// Reads the first 512 four-byte directory entries starting at dtb used as a file
			// offset.
			fsource7.Seek(dtb, SeekOrigin.Begin);

			for (int xz=0; xz<512; xz++)
			{

		      	
		      	fsource7.Read(bytekeypde, 0, 4);


		      	StringBuilder outputkeypde = new StringBuilder();

		      	for (int i = 3; i >= 0; i--)
		      	{
			      outputkeypde.AppendFormat("{0:X2}", bytekeypde[i]);
		      	}

		      	string resultkeypde = outputkeypde.ToString();
		      	uint keypde;
		      	keypde = uint.Parse(resultkeypde, System.Globalization.NumberStyles.HexNumber);
		      	if (keypde!=0)
		      	{

		      	// Clearing the low 12 bits gives the table's offset: 0x01ABC067 becomes
		      	// 0x01ABC000.
		      	nastpxx = (keypde >>12)*0x1000;

		      	Console.Write("PDE({0}): 0x{1:X} --> ", xz, nastpxx);


			fsource7.Seek(nastpxx, SeekOrigin.Begin);

			// Reads that table's 512 entries one after another from the stream position set above.
			for (int xq=0; xq<512; xq++)
			{
		      		fsource7.Read(bytekeypte, 0, 4);


		      		StringBuilder outputkeypte = new StringBuilder();

		      		for (int i = 3; i >= 0; i--)
		      		{
				outputkeypte.AppendFormat("{0:X2}", bytekeypte[i]);
		      		}

		      		string resultkeypte = outputkeypte.ToString();
		      		uint keypte;
		      		keypte = uint.Parse(resultkeypte, System.Globalization.NumberStyles.HexNumber);
				newpfndbpx=keypte>>12;


				// Prints each entry's frame number, entry >> 12, leaving out 0 and 0xFFFFF.
				if (newpfndbpx>0  && newpfndbpx!=0xFFFFF) Console.Write("0x{0:X} ", newpfndbpx);
				

			}

			Console.WriteLine("");

		      	}
		      	// The inner loop moved the stream, so the next directory entry needs dtb advanced
		      	// by 4 and a fresh Seek.
		      	dtb=dtb+4;
			fsource7.Seek(dtb, SeekOrigin.Begin);
			}

      fsource7.Close();
      		
      Console.Write("");
      // 16 MiB is 0x01000000, giving pdindex 4, ptindex 0, byteinpage 0 and dbr8 0xC0004000.
      uint vadr=1024*1024*16;
	      uint pdindex8 = vadr >> 22;
	      uint ptindex8 = (vadr & 0x003FF000) >> 12;
	      uint byteinpage8 = vadr & 0x00000FFF;
	Console.WriteLine("------------");
	Console.WriteLine("------------");

	      uint dbr8 = 0xC0000000+(pdindex8*0x1000)+(ptindex8*0x4);

	      int g6=0;
	      g6=FindPFN(dbr8);
	      // Leaves the while loop once the matched block has been handled.
	      break;

		      }
		      k++;
	      }
		      fsource1.Close();
      }

	DateTime finished = DateTime.Now;

	Console.WriteLine("All tasks finished at {0}", finished);

      return k;
}


   /// <summary>
   /// Scans up to 65412 records of 24 bytes from the pfndatabase file offset and returns the index
   /// of the first whose dword at +4 equals vaddress, or 0 when none matches.
   /// </summary>
   public static int FindPFN(uint vaddress)     // static means it applies to type,
                                       // not instance
   {

      uint val;
      uint vpte;
      int i=0; 
      int offset=0;
      
      // quick and dirty way to open
      FileStream fsource1 = new FileStream(nazwa_obrazu,
      FileMode.Open, FileAccess.Read,FileShare.None);
      
      
      uint addr = 0;
      addr = pfndatabase + puboffset - kerneloffset;


      for (i = 0; i<65412; i++)
      {

      // 18 bytes are enough for the dwords at +0 and +4, the only ones parsed.
      byte[] bytes = new byte[18];

      // ustawienie na adress pfn
      fsource1.Seek(addr, SeekOrigin.Begin);
      // odczyt pfn
      fsource1.Read (bytes, 0, 18);

      StringBuilder output = new StringBuilder();

      for (int t = 3; t >= 0; t--)
      {
         output.AppendFormat("{0:X2}", bytes[t]);       
      }

      string result = output.ToString();
      val = uint.Parse(result, System.Globalization.NumberStyles.HexNumber);

      //odczyt pf

     StringBuilder outputx = new StringBuilder();

      for (int t = 7; t >= 4; t--)
      {
         outputx.AppendFormat("{0:X2}", bytes[t]);             
      }

      string resultx = outputx.ToString();
      vpte = uint.Parse(resultx, System.Globalization.NumberStyles.HexNumber);

	// A match at the sixth record gives i = 5, and callers multiply it by 0x1000 to get file
	// offset 0x5000.
	if (vpte == vaddress)
	{

		offset=i;

		break;
		}
	else
	{
		addr = addr+24;

        }

      }

      fsource1.Close();

      addr = 0;
      return offset;

   }


   /// <summary>
   /// Walks the records by stepping i, so when numer_pfn is below 65412 it stops at the record at
   /// the table offset + 24*numer_pfn, prints its dwords at +4 and +20 and returns numer_pfn;
   /// otherwise it returns 0.
   /// </summary>
   public static int FindPTE(uint numer_pfn)
   {

      uint val;
      uint vpte;
      
      int i=0; 
      int offset=0;
      
      // quick and dirty way to open
      FileStream fsource1 = new FileStream(nazwa_obrazu,
      FileMode.Open, FileAccess.Read,FileShare.None);
      
      
      uint addr = 0;
      addr = pfndatabase + puboffset - kerneloffset;

      Console.WriteLine("looking for ... {0:X}", numer_pfn);

      for (i = 0; i<65412; i++)
      {

      byte[] bytes = new byte[24];


      fsource1.Seek(addr, SeekOrigin.Begin);

      fsource1.Read (bytes, 0, 24);


      StringBuilder output = new StringBuilder();

      // Bytes 20 to 23 form the dword at +20.
      for (int t = 23; t >= 20; t--)
      {
         output.AppendFormat("{0:X2}", bytes[t]);

      }

      string result = output.ToString();
      val = uint.Parse(result, System.Globalization.NumberStyles.HexNumber);
      
     StringBuilder outputx = new StringBuilder();

      for (int t = 7; t >= 4; t--)
      {
         outputx.AppendFormat("{0:X2}", bytes[t]);             
      }

      string resultx = outputx.ToString();
            vpte = uint.Parse(resultx, System.Globalization.NumberStyles.HexNumber);



	if (i == numer_pfn)
	{

	    	Console.WriteLine("...PFN localized!!!");
	    	Console.WriteLine("VA of pfn at 0x{0:X}", vpte);
		Console.WriteLine("PFN NUMBER is {0:X}", val);

		offset=i;

		break;
		}
	else
	{
		addr = addr+24;
		}

      }


      fsource1.Close();
      // After a match addr still points at the matched record, since it advances only on a miss;
      // otherwise it points just past the last record read.
      Console.WriteLine("End of searching. Physical address of last PFN is 0x{0:X}", addr);

      addr = 0;
      return offset;

   }


   /// <summary>
   /// Steps through the same 24-byte records as FindPTE and prints every one: its index, which is
   /// the page frame number, and its dwords at +4 and +20.
   /// </summary>
   public static int AllPages()
   {

      uint val;
      uint vpte;

      FileStream fsource1 = new FileStream(nazwa_obrazu,
      FileMode.Open, FileAccess.Read,FileShare.None);

      uint addr = 0;
      addr = pfndatabase + puboffset - kerneloffset;

      byte[] bytes = new byte[24];

      // Same stride and limit as FindPTE, but with no stop condition, so all 65412 records are
      // printed.
      for (int i = 0; i<65412; i++)
      {

      fsource1.Seek(addr, SeekOrigin.Begin);
      fsource1.Read (bytes, 0, 24);

      StringBuilder output = new StringBuilder();

      for (int t = 23; t >= 20; t--)
      {
         output.AppendFormat("{0:X2}", bytes[t]);
      }

      string result = output.ToString();
      val = uint.Parse(result, System.Globalization.NumberStyles.HexNumber);

      StringBuilder outputx = new StringBuilder();

      for (int t = 7; t >= 4; t--)
      {
         outputx.AppendFormat("{0:X2}", bytes[t]);
      }

      string resultx = outputx.ToString();
      vpte = uint.Parse(resultx, System.Globalization.NumberStyles.HexNumber);

      Console.WriteLine("PFN {0:X}: VA of pfn at 0x{1:X}, PFN NUMBER is {2:X}", i, vpte, val);

      addr = addr+24;
      }

      fsource1.Close();
      return 0;

   }



   /// <summary>
   /// Returns 1 when there are no arguments and 0 otherwise; each command reads its own argument
   /// positions.
   /// </summary>
   public static int Main(string[] astrArgs)
   {
	   
  if (astrArgs.Length == 0)
  {

      Console.WriteLine("Windows Memory Forensics Toolkit, Version .1");
      Console.WriteLine("Copyright (C) 2005 Adam Kowal");
      Console.WriteLine("================================================================");
      Console.WriteLine("Try --help for more information.");
      return 1;
  }

  Console.WriteLine("Windows Memory Forensics Toolkit, Version .1");
  Console.WriteLine("Copyright (C) 2005 Adam Kowal");
  Console.WriteLine("================================================================");

  DateTime dt = DateTime.Now;
  Console.WriteLine("");
  Console.WriteLine("================================================================");
  Console.Write("Current date and time: ");
  Console.WriteLine(dt);
  Console.WriteLine("");

  string cmd = astrArgs[0];
  switch(cmd)
  {
  case "--help":
      Console.WriteLine("Commands:");
      Console.WriteLine("--allprocesses [image name] - enumerate processes linked by PsActiveProcessList");
      Console.WriteLine("--hiddenprocesses [image name] - serveral methods to find hidden processes");
      Console.WriteLine("--process [PID] [image name] - detailed information about selected process");
      Console.WriteLine("--pfn [PFN_NUMBER] [image name] - find pfn of pfn");
      Console.WriteLine("--allpages [image name] - print all page frames from PFN Database");
      break;

  case "--allprocesses":

      // For this command and --allpages the image path is the second argument.
      nazwa_obrazu = astrArgs[1];

      ReadParam(); // odczyt parametrow z config.txt
      EnumPSLinkedList(0);
      break;

  case "--hiddenprocesses":

      nazwa_obrazu = astrArgs[1];

      uint vaddress=0;
      uint paddress=0;

      // Records whose dword at +4 equals this value are the ones checked against proctab.
      uint eprocessx = 0xC0300C00; // poczatek obszaru EPROCESS


      int g=0; 
      int a=0;


      ReadParam(); // odczyt parametrow z config.txt
      // nr_proc is the count of walked entries in proctab slots 1 to nr_proc, with the first block
      // in slot 0.
      int nr_proc=EnumPSLinkedList(0);


      FileStream fsource2 = new FileStream(nazwa_obrazu,
      FileMode.Open, FileAccess.Read,FileShare.None);


      uint addr2=0;
      addr2 = pfndatabase + puboffset - kerneloffset;
      

      Console.WriteLine("");
      Console.WriteLine("HIDDEN PROCESSES (Removed from PsActiveProcessList)");
      Console.WriteLine("===============================================");

      for (int i = 0; i<65412; i++)
      {

      byte[] bytesx = new byte[18];

      fsource2.Seek(addr2, SeekOrigin.Begin);

      fsource2.Read (bytesx, 0, 18);





        
      StringBuilder outputx = new StringBuilder();

      for (int t = 3; t >= 0; t--)
      {
         outputx.AppendFormat("{0:X2}", bytesx[t]);

      }

      string resultx = outputx.ToString();
      paddress = uint.Parse(resultx, System.Globalization.NumberStyles.HexNumber);


      //odczyt ktory pfn

      StringBuilder outputxx = new StringBuilder();

      for (int t = 7; t >= 4; t--)
      {
         outputxx.AppendFormat("{0:X2}", bytesx[t]);             
      }

      string resultxx = outputxx.ToString();
      vaddress = uint.Parse(resultxx, System.Globalization.NumberStyles.HexNumber);


		//check hidden
	if (vaddress == eprocessx)
	{
		int k =0;
		
		// Checks slots 0 to nr_proc+2; with nr_proc 3 that is slots 0 to 5. A match breaks out,
		// and only when the last slot also differs does the code below handle the record.
		for (k=0; k<=nr_proc+2; k++)
		{
		if (proctab[k]== paddress) 
		{
			break;
		}

		//		unknown XP proccess = 0x829E7340


		if (k==nr_proc+2)
		{

		// Records with paddress from 0x829E0000 to 0x829EFFFF have their name read without
		// puboffset; a name equal to "Idle" is skipped, and any other prints a request for more
		// analysis.
		if ((paddress >> 16) == 0x829E)
		{

		fsource2.Seek(paddress-kerneloffset+340, SeekOrigin.Begin);
		byte[] bytes3 = new byte[15];
		fsource2.Read(bytes3, 0, 15);
		string process_name = Encoding.ASCII.GetString(bytes3);


		string s1 ="Idle";
		int comp1 =string.Compare(process_name, s1);

		if (comp1==0)
		{
			break;
		}

		Console.WriteLine("Additional analysis is needed for  {0:X}", paddress);

		Console.WriteLine("Please, send me info to analyst@toolkit.example");
		

		
		}
		else
		{		
			// Other unmatched records print their name and are counted in g, which is printed
			// after the scan.
			fsource2.Seek(paddress-kerneloffset+puboffset+340, SeekOrigin.Begin);
			byte[] bytes3 = new byte[15];
			fsource2.Read(bytes3, 0, 15);
			string process_name = Encoding.ASCII.GetString(bytes3);			
			Console.WriteLine("Process name [{0}] has EPROCESS block at 0x{1:X}", process_name, paddress);
			g++;
		}

		}
		}
		// a counts every record whose dword at +4 matched eprocessx.
		a++;

	}

      addr2 = addr2+24;
      }


	fsource2.Close();
   Console.WriteLine("{0} hidden process(es)", g);
      break;

  case "--process":
     string  pid_string = astrArgs[1];
      nazwa_obrazu = astrArgs[2];

      uint pid=0; 
	// The PID is decimal; values outside 1 to 10000 are rejected before ReadParam runs.
	pid = uint.Parse(pid_string);
      if (pid < 1   ||   pid > 10000)
            {
                Console.Write("Wrong process number!!!");
                break;
            }

      ReadParam();
      EnumPSLinkedList(pid);


      break;

  case "--pfn":
      nazwa_obrazu = astrArgs[2];
      string pfn_string = astrArgs[1];
      Console.Write("You selected ");
      Console.WriteLine(pfn_string);

      uint pfn_number=0;
      
      // The PFN argument is hex, so "1F" selects record 31.
      pfn_number = uint.Parse(pfn_string, System.Globalization.NumberStyles.HexNumber);

      ReadParam(); // fetch parameters from config.txt


      FindPTE(pfn_number);
      break;

  case "--allpages":
      nazwa_obrazu = astrArgs[1];

      ReadParam(); // fetch parameters from config.txt
      AllPages();
      break;

  default:
       Console.WriteLine("command is not supported yet!!!"); break;
  }





return 0;
}



}
