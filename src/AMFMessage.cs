using System;
using System.Collections;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
namespace WipService
{
	/// <summary>
	/// This class represents an AMF Packet containing an LC message
	/// 
	/// This class holds an arraylist of objects.  On output it produces an byte stream representing an AMFPacket for output.
	/// 
	/// For Input it operates on a byte stream only and has some utility methods for parsing the byte stream.
	/// 
	/// </summary>
	public class AMFMessage
	{
		/// <summary>
		/// Where we build our successfull received message
		/// </summary>
		private ArrayList amfarraylist;
		/// <summary>
		/// Where we cache the parameters so that we can return them to the app
		/// </summary>
		private ArrayList message_params;
		/// <summary>
		/// The function call we received
		/// </summary>
		private string message_funct;
		/// <summary>
		/// What connectino the message is for
		/// </summary>
		private string message_conn;
		/// <summary>
		/// The tick count stamped on the message
		/// </summary>
		public int clockticks;

		/// <summary>
		/// The length of the message payload
		/// </summary>
		public int messagelength;

		public AMFMessage()
		{
			amfarraylist = new ArrayList();
		}

		/// <summary>
		/// Create a new AMFMessage ready to send
		/// </summary>
		/// <param name="s_conn"></param>
		/// <param name="s_funct"></param>
		/// <param name="al_params"></param>
		public AMFMessage(string s_conn, string s_funct, ArrayList al_params) 
		{
			// al_params must not be null. PollChannel relies on the layout built here: connection
			// at index 0, function at index 6, parameters from index 7.
			message_conn = s_conn;
			message_funct = s_funct;
			message_params = al_params;
			// The tick count is the only thing Equals compares, so it serves as the identity of
			// the message.
			clockticks = (int)NTKernel.GetTickCount();
			amfarraylist = new ArrayList(7 + al_params.Count);
			amfarraylist.Add(s_conn);
			amfarraylist.Add("localhost");
			amfarraylist.Add(true);
			amfarraylist.Add(false);
			amfarraylist.Add(3.0);
			amfarraylist.Add(8.0);
			amfarraylist.Add(s_funct);
			for (int i=0;i<al_params.Count;i++)
			{
				amfarraylist.Add(al_params[i]);
			}
		}

		public string getFunction() {
			return message_funct;
		}
		public string getConnection() {
			return message_conn;
		}
		public ArrayList getParameters() {
			return message_params;
		}

		/// <summary>
		/// Parse a byte[] containing a valid amf message into an AMFMessage object
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		static public AMFMessage parse(byte[] b) {
			// The header is 16 bytes: two words read most significant byte first, then the tick
			// count and payload length in bytes 8 to 15, read least significant byte first. The
			// payload starts at byte 16.
			int index = 0;
			int version      = Read_LE_DWORD(b,index);
			index += 4;
			int paramnumber  = Read_LE_DWORD(b,index);
			index +=4;
			int clockticks   = Read_DWORD(b,index);
			index +=4;
			int messagelength    = Read_DWORD(b,index);
			index +=4;

			// no length means an empty message nuthin to process
			if (messagelength==0) {
				// PollChannel takes null as the sign that the channel is empty and the last sent
				// message was consumed.
				return null;
			}

			AMFMessage amf = new AMFMessage();

			amf.clockticks = clockticks;
			amf.messagelength = messagelength;

			// messagelength + 16 is the full length of the packet
			while (index < messagelength+16) {
				int datatype = b[index++];
				switch (datatype) {
					case (0) :
						// The 8 bytes are the bits of the double, most significant byte first.
						double d = ReadDouble(b,index);
						index +=8;

						amf.add(d);
						break;

					case (1) :
						bool bo = !(b[index] == 0x00);
						index ++;

						amf.add(bo);
						break;

					case (2) :
						// A short string has a 2-byte length, high byte first, followed by that
						// many bytes decoded as ASCII.
						int size = ReadInt16(b,index);
						index +=2;

						string s = System.Text.ASCIIEncoding.ASCII.GetString(b,index,size);
						amf.add(s);

						index+=size;
						break;

					case (3) :
						// Unsupported types throw. PollChannel catches and logs this, and the
						// message stays in the buffer.
						throw(new Exception("Dont currently support DataType.UntypedObject"));
					case (4) :
						throw(new Exception("Dont currently support DataType.MovieClip"));
				
					case (5) :
						// NULL 
						amf.add(null);
						break;

					case (6) :
						// UNDEFINED
						amf.add(null);
						break;
					case (7) :
						throw(new Exception("Dont currently support DataType.ReferencedObject"));
					case (8) :
						throw(new Exception("Dont currently support DataType.MixedArray"));
					case (9) :
						// it should never reach here, since it normally will be consumed
						// all object ends are read when we read the object.
						// I guess if we have misscoded something we might read it directly..
						amf.add(null);
						break;
					case (10) :
						throw(new Exception("Dont currently support DataType.Array"));
					case (11) :
						throw(new Exception("Dont currently support DataType.Date"));
					case (12) :
						// A long string has a 4-byte length, high byte first. A first byte of 0x80
						// or more gives a negative size, and GetString throws.
						int bigstringsize = ReadInt32(b,index);
						index +=4;

						string bigstring = System.Text.ASCIIEncoding.ASCII.GetString(b,index,bigstringsize);
						amf.add(bigstring);
						index+=bigstringsize;
						break;

					case (13) :
						throw(new Exception("Dont currently support DataType.TypeAsObject"));
					case (14) :
						throw(new Exception("Dont currently support DataType.Recordset"));
					case (15) :
						throw(new Exception("Dont currently support DataType.XML"));
					case (16) :
						throw(new Exception("Dont currently support DataType.TypedObject"));
					default :
						throw(new Exception("Unknown type:"+datatype));
				}
			}
			return amf;
		}

		public void add(object o) {
			amfarraylist.Add(o);
		}

		/// <summary>
		/// Convert an AMFMessage object into a byte array containing the representation of the AMFMessage
		/// </summary>
		/// <returns></returns>
		public byte[] toByteArray() {
			// Bytes 8 to 15 are placeholders for the tick count and payload length, which are
			// filled in after the payload is built.
			byte[] b = new byte[]{
									 0x01,0x00,0x00,0x00,
									 0x01,0x00,0x00,0x00,
									 0,0,0,0,
									 0,0,0,0};

			for (int i=0;i<amfarraylist.Count;i++) {
				try {

					// Strings of up to 65535 chars use type 0x02 with a 2-byte length. Longer ones
					// use 0x0C with a 4-byte length. Both lengths are high byte first; "abc"
					// becomes 02 00 03 61 62 63.
					if (amfarraylist[i].GetType().Equals(System.Type.GetType("System.String")) && ((string)amfarraylist[i]).Length <= 65535) {

						int start = b.Length;
						//
						// Add a new string to the array

						byte[] c = new byte[b.Length+1+2+((string)amfarraylist[i]).Length];
							
						// copy the original byte array into it
						Array.Copy(b,0,c,0,b.Length);

						// add the datatype of the parameter to the new byte array									
						c[start]= 0x02;
						
						// for a string the next 2 bytes is always the strings length
						c[start+1] = (byte)(((((string)amfarraylist[i]).Length)>>8)&0xff);
						c[start+2]   = (byte)((((string)amfarraylist[i]).Length)&0xff);

						// then we add the characters themselves
						char[] chars = ((string)amfarraylist[i]).ToCharArray();
						for (int k=0;k<((string)amfarraylist[i]).Length;k++) {
							// Each char keeps only its low 8 bits, so the char count in the length
							// field matches the bytes written.
							c[start+3+k]   = (byte)chars[k];
						}
								
						b = c;

					} else if (amfarraylist[i].GetType().Equals(System.Type.GetType("System.String")) && ((string)amfarraylist[i]).Length > 65535) {

						int start = b.Length;
						//
						// Add a new string to the array

						byte[] c = new byte[b.Length+1+4+((string)amfarraylist[i]).Length];
							
						// copy the original byte array into it
						Array.Copy(b,0,c,0,b.Length);

						// add the datatype of the parameter to the new byte array									
						c[start]= 0x0C;
						
						// for a long string the next 4 bytes is always the strings length
						c[start+1] = (byte)(((((string)amfarraylist[i]).Length)>>24)&0xff);
						c[start+2] = (byte)(((((string)amfarraylist[i]).Length)>>16)&0xff);
						c[start+3] = (byte)(((((string)amfarraylist[i]).Length)>>8)&0xff);
						c[start+4]   = (byte)((((string)amfarraylist[i]).Length)&0xff);

						// then we add the characters themselves
						char[] chars = ((string)amfarraylist[i]).ToCharArray();
						for (int k=0;k<((string)amfarraylist[i]).Length;k++) {
							c[start+5+k]   = (byte)chars[k];
						}
						b = c;

					} else if (amfarraylist[i].GetType().Equals(System.Type.GetType("System.Double"))) {
						int start = b.Length;
						//
						// Add a new number to the array
						//
						// convert the double into 8 bytes

						// copy the original byte array into a new array for a byte longer
						byte[] c = new byte[b.Length+1+8];
						
						// copy the original byte array into it
						Array.Copy(b,0,c,0,b.Length);

						// add the datatype of the parameter to the new byte array									
						c[start]= 0x00;

						// Example: 1.0 has bits 0x3FF0000000000000 and is written as 3F F0 00 00
						// 00 00 00 00.
						long l = BitConverter.DoubleToInt64Bits((double)amfarraylist[i]);

						c[start+1] = (byte)((l>>56)&0xff);
						c[start+2] = (byte)((l>>48)&0xff);
						c[start+3] = (byte)((l>>40)&0xff);
						c[start+4] = (byte)((l>>32)&0xff);
						c[start+5] = (byte)((l>>24)&0xff);
						c[start+6] = (byte)((l>>16)&0xff);
						c[start+7] = (byte)((l>>8)&0xff);
						c[start+8] = (byte)(l&0xff);

						b = c;
					} else if (amfarraylist[i].GetType().Equals(System.Type.GetType("System.Boolean"))) {
						int start = b.Length;
						//
						// Add a new boolean to the array
						
						// copy the original byte array into a new array for a byte longer
						byte[] c = new byte[b.Length+1+1];
						
						// copy the original byte array into it
						Array.Copy(b,0,c,0,b.Length);

						// add the datatype of the parameter to the new byte array									
						c[start]= 0x01;

						// then we add the value itself
						c[start+1] = (byte)(((bool)amfarraylist[i])?0x01:0x00);

						b = c;
					} else {
						// Any type not matched above, such as an int, is written as the null
						// marker 0x05 with no value bytes, so the receiver sees null.
						int start = b.Length;
						//
						// Add a null

						byte[] c = new byte[b.Length+1];
							
						// copy the original byte array into it
						Array.Copy(b,0,c,0,b.Length);
						
						c[start]= 0x05;
						
						b = c;
					}
				} catch (Exception ex) {
					// A null entry throws on GetType and lands here, so nulls are also sent as
					// 0x05. b is only replaced once a branch finishes, so a failure partway
					// through leaves b intact and just one null byte is appended.
					Logger.log("AMFMessage.toByteArray failed");
					Logger.log(ex.Message);
					Logger.log(ex.StackTrace);
					int start = b.Length;
					//
					// Add a null

					byte[] c = new byte[b.Length+1];
						
					// copy the original byte array into it
					Array.Copy(b,0,c,0,b.Length);
					
					c[start]= 0x05;
					
					b = c;
				}
			}

			// This also overwrites the messagelength field of the object.
			messagelength = b.Length - 16;

			// Stored least significant byte first, matching Read_DWORD in parse: 0x12345678
			// becomes 78 56 34 12.
			b[8]  = (byte)(this.clockticks&0xff);
			b[9]  = (byte)((this.clockticks>>8)&0xff);
			b[10] = (byte)((this.clockticks>>16)&0xff);
			b[11] = (byte)((this.clockticks>>24)&0xff);

			// messagelength
			b[12] = (byte)(messagelength&0xff);
			b[13] = (byte)((messagelength>>8)&0xff);
			b[14] = (byte)((messagelength>>16)&0xff);
			b[15] = (byte)((messagelength>>24)&0xff);

			return b;
		}

		public object getParam(int n) {
			return amfarraylist[n];
		}
		public int Length() {
			return amfarraylist.Count;
		}

		//
		// bytemanipulation methods
		// just some usefull methods to shift around bytes

		static int Read_LE_DWORD(byte[] buffer,int pos)
		{
			// Despite the name, this reads the most significant byte first: 00 00 00 01 gives 1. A
			// first byte of 0x80 or more gives a negative result.
			return (buffer[pos+3] + (buffer[pos+2]<<8) + (buffer[pos+1]<<16) + (buffer[pos]<<24));
		}

		static int ReadInt32(byte[] buffer,int pos)
		{
			return (buffer[pos]<<24) + (buffer[pos+1]<<16) + (buffer[pos+2]<<8) + (buffer[pos+3]);
		}

		static int Read_DWORD(byte[] buffer,int pos)
		{
			// Least significant byte first: 78 56 34 12 gives 0x12345678.
			return (buffer[pos+3]<<24) + (buffer[pos+2]<<16) + (buffer[pos+1]<<8) + (buffer[pos]);
		}

		static int ReadInt16(byte[] buffer,int pos)
		{
			// High byte first: 01 02 gives 258.
			return (buffer[pos]<<8) + (buffer[pos+1]);
		}

		static double ReadDouble(byte[] buffer,int pos)
		{
			return System.BitConverter.ToDouble(readBytesBackwards(buffer,pos,8),0);
		}

		static byte[] readBytesBackwards(byte[] buffer,int pos,int size)
		{
			byte[] result = new byte[size];
			// Reverses the 8 bytes so that BitConverter, which uses host byte order, reads a
			// high-byte-first double correctly on a little-endian host. result[7] is buffer[pos]
			// and result[0] is buffer[pos+7].
			for (int i=size-1;i>=0;i--) {
				result[i] = buffer[pos+(size-1)-i];
			}
			return result;
		}

		public bool Equals(AMFMessage a) {
			// Two messages stamped with the same tick count are equal whatever their contents.
			return (a.clockticks == this.clockticks);
		}

		/// <summary>
		/// Declared with new, so this hides Object.ToString and is used only through an AMFMessage
		/// reference.
		/// </summary>
		public new string ToString() {
			string s = "  LCMESSAGE \n      ";
			try {

				for (int i=0;i<amfarraylist.Count;i++) {
					s+= amfarraylist[i];
					if (i<amfarraylist.Count-1) {
						s+=", ";
					}
				}
			} catch (Exception ex){
				Logger.log("AMFMessage.toString failed");
				Logger.log(ex.Message);
				Logger.log(ex.StackTrace);
				s += "VOID";
			}
			s += " ) ";
			return s;
		}

	}

	public delegate void LCFunctionHandler(string function, ArrayList parameters);
	public delegate void LCStatusHandler(string status, string connection, string function, ArrayList parameters);

	public class LC : IDisposable
	{
		public static event LCFunctionHandler LCFunctionEvent;
		public static event LCStatusHandler LCStatusEvent;
		/*
			Members
		*/
		
		MemoryMappedFile mmf;
		MemoryMappedFileView mmfv;
		Mutex            omegamutex;

		static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1); 
		static int listenersOffset = 40976;
		static int memSize = 65536;


		string connectedto;

		public LC() {
			Logger.log("Created Local Connection");
			tosend = new Queue();
			OpenMapping();
		}
		public void Dispose() {
			Logger.log("Disposed Local Connection");
			// disconnect must run before CloseMapping because it needs the mutex and the view.
			disconnect();
			CloseMapping();		
		}

		bool OpenMapping() {
			Logger.log("OpenMapping");
			try {
				// Opens the shared mapping if it exists and creates it only otherwise, so every
				// process works on the same region.
				mmf = MemoryMappedFile.OpenFile("MacromediaFMOmega",false);
			} catch (MemoryMappingFailedException) {
				try {
					mmf = MemoryMappedFile.CreateFile("MacromediaFMOmega",65535);
				} catch (MemoryMappingFailedException) {
					Logger.log("OpenMapping failed -  Could not obtain MemoryMappedFile.");
					return false;
				}
			}
			mmfv = mmf.CreateView(0,0);
			try {
				// The named mutex follows the same order: open first, and create it only if that
				// fails.
				omegamutex = Mutex.OpenMutex("MacromediaMutexOmega",false);
			} catch (MutexFailedException mee) {
				Logger.log("OpenMapping failed -  Trying to create mutex.");
				Logger.log(mee.Message);
				Logger.log(mee.StackTrace);
				try {
					omegamutex = Mutex.CreateMutex("MacromediaMutexOmega",false);
				} catch (MutexFailedException meme) {
					Logger.log("OpenMapping failed -  Could not create the Mutex.");
					Logger.log(meme.Message);
					Logger.log(meme.StackTrace);
					return false;
				}
			}
            // Every read and write of the view happens while this mutex is held, waiting up to
            // 3000 ms. Each method returns false if the wait fails.
            if (omegamutex.GetMutexMapping(3000)) {
				// Writes the first byte of each of the two header words, the same pair that is
				// written when a message is consumed.
				mmfv.WriteByte(1,0); // open up the memory mapped file
				mmfv.WriteByte(1,4); // open up the memory mapped file
				omegamutex.ReleaseMutexMapping(); 
			} else {
				Logger.log("OpenMapping failed -  could not acquire mutexmapping");
				return false;
			}
			return true;
		}

		bool CloseMapping() {
			Logger.log("CloseMapping");
			if (mmfv != null) mmfv.Close();
			if (mmf != null) mmf.Close();
			// Each handle is checked separately because OpenMapping can return early with some of
			// them unset.
			if (omegamutex != null) omegamutex.Close();
			return true;
		}

		public bool disconnect() {
			Logger.log("Atempting to disconnect from "+connectedto);
			if (connectedto == null) {
				Logger.log("Can't disconnect.  Not connected.");
				return true;
			}
			if (omegamutex.GetMutexMapping(3000)) {
			    string fullname=connectedto.ToLower();
				// Uses the same form connectTo stores: lowercased, with "localhost:" added unless
				// the name starts with "_" or already has it. "Foo" becomes "localhost:foo".
				if (!(fullname.StartsWith("_") || fullname.StartsWith("localhost:"))) {
					fullname = "localhost:"+fullname;
				}
				Logger.log("  full name : "+fullname);
				byte[] b = new byte[mmfv.Size];
				mmfv.ReadBytes(b);

				ArrayList al = readListeners(b);
				bool found = false;
				// The i-- keeps the index on the element that moved into the removed slot, so
				// every matching entry is removed.
				for (int i=0;i<al.Count;i++) {
					if (fullname.ToLower().Equals(((string[])al[i])[0].ToLower())) {
						found=true;
						al.RemoveAt(i);
						i--;
					}
				}

				if (found) {
					Logger.log("  found "+fullname+" - attempting to remove");

					int ptr = listenersOffset;
					for (int i=0;i<al.Count;i++) {
						foreach (string s in (string[])al[i]) {
							char[] chars = s.ToCharArray();
							for (int k=0;k<chars.Length;k++) {
								mmfv.WriteByte((byte)chars[k],ptr++);
							}
							mmfv.WriteByte(0,ptr++);
						}
					}
					// completes the list
					mmfv.WriteByte(0,ptr++);
					mmfv.WriteByte(0,ptr++);	
					Logger.log("  "+fullname+" - removed");
				} else {
					Logger.log("  Failed to remove channel.  Could not find "+fullname);
				}

				// Cleared even when no entry was found, so connectTo can be called again.
				connectedto = null;
				omegamutex.ReleaseMutexMapping();
				return found;

			} else {
				Logger.log("disconnect failed, could not acquire mutexmapping");
				return false;
				
			}
		}

		public bool connectTo(string name) {
			if (connectedto != null) {
				Logger.log("Already connected to "+connectedto);
				return false;
			}
			if (omegamutex.GetMutexMapping(3000)) {
				Logger.log("Connecting to "+name);
				name=name.ToLower();
				if (!(name.StartsWith("_") || name.StartsWith("localhost:"))) {
					name = "localhost:"+name;
				}
				Logger.log("  full name "+name);

				byte[] b = new byte[mmfv.Size];
				mmfv.ReadBytes(b);

				ArrayList al = readListeners(b);
				bool found = false;
				for (int i=0;i<al.Count;i++) {
					if (name.ToLower().Equals(((string[])al[i])[0].ToLower())) {
						found=true;
						break;
					}
				}
				// A name already present is refused, and connectedto stays null.
				if (!found) {
					Logger.log("  attempting to connect "+name);
					// i dont know what these guys are
					string[] names = new string[]{name,"::3","::1"};
					al.Add(names);
		// break up the arraylist into  listeners

					int ptr = listenersOffset;
					for (int i=0;i<al.Count;i++) {
						foreach (string s in (string[])al[i]) {
							char[] chars = s.ToCharArray();
							for (int k=0;k<chars.Length;k++) {
								mmfv.WriteByte((byte)chars[k],ptr++);
							}
							mmfv.WriteByte(0,ptr++);
						}
					}
					// completes the list
					mmfv.WriteByte(0,ptr++);
					mmfv.WriteByte(0,ptr++);
					connectedto=name;
					Logger.log("  connected successfully "+name);
				} else {
					Logger.log("  Failed to connect.  "+name+" already exists");
				}
				omegamutex.ReleaseMutexMapping();
				return !found;
			} else {
				Logger.log("Failed to connect. could not acquire mutexmapping");
				return false;
				
			}
		}

		AMFMessage lastsent;
		int lastsentretry;
		int lastsentmaxretry = 20;

		Queue tosend;

		/// <summary>
		/// Polls the channel for messages
		/// </summary>
		/// <returns></returns>
		public bool PollChannel() {
			Logger.log("Start Poll Channel",true);
			// Everything below runs with the mutex held. Exceptions are logged, the mutex is still
			// released, and the method returns true.
			if (omegamutex.GetMutexMapping(3000)) {
				Logger.log("Got Mutex",true);
				//
				// check if there is a new message
				//
				byte[] b = new byte[mmfv.Size];
				mmfv.ReadBytes(b);
				Logger.readlog("Read Bytes "+System.Text.Encoding.ASCII.GetString(b),true);
				try {
					AMFMessage amf = AMFMessage.parse(b);

					ArrayList al = readListeners(b);
					string s = "  LISTENERS";
					for (int i=0;i<al.Count;i++) {
						s+="("+((string[])al[i])[0]+") ";
					}

					Logger.log("Found Listeners "+s,true);

					if (amf != null) {
						Logger.log("Got AMF Message : "+amf.ToString(),true);
						Logger.log("Polling channel\n"+s);
						Logger.log("  "+amf.ToString());

						byte[] buf = amf.toByteArray(); // a little verification

						// only output if we are logging verbose, since this could be messy..
						Logger.log("ALL PARAMS ARE",true);
						for (int i=0;i<amf.Length();i++) {
							Logger.log("  "+amf.getParam(i),true);
						}

						// the 1st item is the connection name
						string conn = (string)amf.getParam(0);

						//the 7th item is the function name
						string func="";
						// If item 6 is not a string, the cast fails and item 7 is tried. A failure
						// there reaches the outer catch, which logs it and still releases the
						// mutex.
						try {
							func = (string)amf.getParam(6);
						} catch (Exception) {
							func = (string)amf.getParam(7);
						}
						
						Logger.log("Conn and Funct : "+conn+", "+func,true);

						//pass the rest as an arraylist
						ArrayList al_params = new ArrayList();
						// Items 0 to 6 are the fixed fields the sending constructor writes
						// (connection, "localhost", true, false, 3.0, 8.0, function), so
						// parameters start at index 7.
						for (int i=7;i<amf.Length();i++){
							al_params.Add(amf.getParam(i));
						}

						Logger.log("Got "+al_params.Count+" params",true);
						for (int i=0;i<al_params.Count;i++){
							Logger.log("  "+al_params[i],true);
						}
						
						// recieved the function call
						if (connectedto != null && connectedto.Equals(conn.ToLower())) {
							Logger.log("  Message belongs to us.  Consume it.");
							//
							// mark that its been read already
							//
							mmfv.WriteByte(1,0);
							mmfv.WriteByte(1,4);
							mmfv.WriteByte(0,8);
							mmfv.WriteByte(0,9);
							mmfv.WriteByte(0,10);
							mmfv.WriteByte(0,11);
							mmfv.WriteByte(0,12);
							mmfv.WriteByte(0,13);
							mmfv.WriteByte(0,14);
							mmfv.WriteByte(0,15);

							Logger.log("  Function recieved successfully.");

							// Handlers run while the named mutex is still held.
							LCFunctionEvent(func,al_params);

						// i didnt write it last or its not there
						} else if (lastsent != null) {
							Logger.log("  Checking if this is our last sent message");

							// then this was the message i sent to the app, but the app didnt read it before shutting down
							if (amf.Equals(lastsent)) {
								Logger.log("  Message matches our last sent message.");
								lastsentretry++;
								// The message is dropped on the 21st poll that still finds it,
								// because the count must exceed lastsentmaxretry (20).
								if (lastsentretry > lastsentmaxretry) {

									Logger.log("  No more breating room, kill the message ("+lastsentmaxretry+" tries already).");
									// connection didnt exist
									bool found=false;
									for (int i=0;i<al.Count;i++) {
										if (conn.ToLower().Equals(((string[])al[i])[0].ToLower())) {
											found=true;
											al.RemoveAt(i);
											break;
										}
									}

									if (found) {
										Logger.log("  found "+conn+" - attempting to remove");

										// Rewrites the remaining listeners from listenersOffset as
										// NUL-terminated strings, followed by two extra zeros so
										// readListeners stops there. Bytes past that point keep
										// their old contents.
										int ptr = listenersOffset;
										for (int i=0;i<al.Count;i++) {
											foreach (string part in (string[])al[i]) {
												char[] chars = part.ToCharArray();
												for (int k=0;k<chars.Length;k++) {
													mmfv.WriteByte((byte)chars[k],ptr++);
												}
												mmfv.WriteByte(0,ptr++);
											}
										}
										// completes the list
										mmfv.WriteByte(0,ptr++);
										mmfv.WriteByte(0,ptr++);	
										Logger.log("  "+conn+" - removed");
									}
									// mark that its been read already
									Logger.log("  Notify the service that the message failed.");
									LCStatusEvent("error",lastsent.getConnection(),lastsent.getFunction(),lastsent.getParameters());

									mmfv.WriteByte(1,0);
									mmfv.WriteByte(1,4);
									mmfv.WriteByte(0,8);
									mmfv.WriteByte(0,9);
									mmfv.WriteByte(0,10);
									mmfv.WriteByte(0,11);
									mmfv.WriteByte(0,12);
									mmfv.WriteByte(0,13);
									mmfv.WriteByte(0,14);
									mmfv.WriteByte(0,15);
									lastsent=null;
									lastsentretry=0;
									Logger.log("  Message marked as read.");

								} else {
									Logger.log("  Give this message some breating room ("+lastsentretry+" of "+lastsentmaxretry+").");
								}
							} else {
								Logger.log("  Message does not match our sent message, so it must have been consumed.");
								// update listener
								LCStatusEvent("status",lastsent.getConnection(),lastsent.getFunction(),lastsent.getParameters());
								
								Logger.log("  Notify the service that the message succeeded.");

								// if we received a different +ve hit
								// it means that the message we sent was received
								// so we can just remove the last sent
								lastsent=null;
							}
						} else {
							Logger.log("  Message not meant for us.");
						}
					} else {
						// if the message is empty
						if (lastsent != null) {
							Logger.log("Polling channel\n"+s);
							Logger.log("  Our sent message has been consumed.");
							LCStatusEvent("status",lastsent.getConnection(), lastsent.getFunction(), lastsent.getParameters());
							Logger.log("  Notify the service that the message succeeded.");
							lastsent=null;
							lastsentretry=0;
							// and transmit on a queued message

							if (tosend.Count > 0) {
								lock(tosend.SyncRoot) {
									ArrayList toBeSent = (ArrayList)tosend.Dequeue();
									if (toBeSent != null) {
										Logger.log("  Found a new message to send");
										Logger.log("   : "+toBeSent.ToString());
										string connn = (string)toBeSent[0];
										string funct = (string)toBeSent[1];
										ArrayList tobecon = (ArrayList)toBeSent[2];
										AMFMessage amf2 = new AMFMessage(connn, funct, tobecon);
										//
										// if the connection exists already
										// inform app that addconnection failed
										// set connection to this app..
										//

										// connection didnt exist
										bool found=false;
										// The target must already be in the listener list.
										// Otherwise the message is dropped and an error status is
										// raised.
										for (int i=0;i<al.Count;i++) {
											if (connn.ToLower().Equals(((string[])al[i])[0].ToLower())) {
												found=true;
												break;
											}
										}

										if (found) {
											Logger.log("  Found channel - "+connn);

											byte[] buf = amf2.toByteArray();
											mmfv.WriteBytes(buf);
											mmfv.WriteByte(0,buf.Length);
											mmfv.WriteByte(0,buf.Length+1);
											// Later polls compare the buffer against lastsent to
											// tell whether the reader has taken it.
											lastsent = amf2;
											lastsentretry=0;

											Logger.log("  Message written to mutex");

										} else {
											Logger.log("  Could not find channel - "+connn);
											LCStatusEvent("error",connn,funct,tobecon);
											Logger.log("  Notify the service that the message failed.");						
										}
									}
								}
							}
						// if nothing to send - this is the nornal situation when few messages in the buffer..
						} else {
							if (tosend.Count > 0) {
								Logger.log("Polling channel\n"+s);
								lock(tosend.SyncRoot) {
									ArrayList toBeSent = (ArrayList)tosend.Dequeue();
									if (toBeSent != null) {
										Logger.log("  Found a new message to send");
										Logger.log("   : "+toBeSent.ToString());
										string connn = (string)toBeSent[0];
										string funct = (string)toBeSent[1];
										ArrayList tobecon = (ArrayList)toBeSent[2];
										AMFMessage amf2 = new AMFMessage(connn, funct, tobecon);
										//
										// if the connection exists already
										// inform app that addconnection failed
										// set connection to this app..
										//

										// connection didnt exist
										bool found=false;
										for (int i=0;i<al.Count;i++) {
											if (connn.ToLower().Equals(((string[])al[i])[0].ToLower())) {
												found=true;
												break;
											}
										}

										if (found) {
											Logger.log("  Found channel - "+connn);

											byte[] buf = amf2.toByteArray();
											mmfv.WriteBytes(buf);
											mmfv.WriteByte(0,buf.Length);
											mmfv.WriteByte(0,buf.Length+1);
											lastsent = amf2;
											lastsentretry=0;

											Logger.log("  Message written to mutex");

										} else {
											Logger.log("  Could not find channel - "+connn);
											LCStatusEvent("error",connn,funct,tobecon);
											Logger.log("  Notify the service that the message failed.");						
										}
									}
								}

							}
						}
					}
				
				} catch (Exception e) {
					Logger.log("error in poll channel");
					Logger.log(e.Message);
					Logger.log(e.StackTrace);
				}
				Logger.log("Closing Mutex",true);
				omegamutex.ReleaseMutexMapping();
				Logger.log("Mutex closed",true);
			} else {
				Logger.log("  PollChannel failed, could not acquire mutexmapping");
                return false;
			}
			Logger.log("PollChannel complete",true);
            return true;
		}

		/// <summary>
		/// Send a message over the memory channel.  If the memory is currently full, queue
		/// it up to be transmitted when the app is next idle
		/// </summary>
		/// <param name="s_connection"></param>
		/// <param name="s_function"></param>
		/// <param name="al_params"></param>
		/// <returns></returns>
		public bool send(string s_connection, string s_function, ArrayList al_params) {
			// This only queues the message. PollChannel writes it later, once the buffer is empty,
			// and reports the outcome through LCStatusEvent.
			ArrayList tobecon = new ArrayList();
			tobecon.Add(s_connection);
			tobecon.Add(s_function);
			tobecon.Add(al_params);
			lock(tosend.SyncRoot) {
				tosend.Enqueue(tobecon);
			}
			return true;
		}

		/// <summary>
		/// Read the current list of listeners from the memory mapped file.
		/// </summary>
		/// <param name="b"></param>
		ArrayList readListeners(byte[] b) {
			// The listener list starts at listenersOffset and ends at the first pair of NUL bytes.
			// Each name is followed by zero or more "::" entries that belong to it.
			String s = System.Text.Encoding.ASCII.GetString(b,listenersOffset,b.Length-listenersOffset);
			s = s.Substring(0,s.IndexOf("\0\0"));
			Logger.log("Read Listeners : "+s,true);
			string[] listens = s.Split(new Char[]{'\0'});

			// An empty region splits into one empty string and is returned as no listeners.
			if (listens.Length == 1)
				return new ArrayList();

			ArrayList al = new ArrayList();				
			for (int i=0;i<listens.Length;i++) {
				try {
					if (!listens[i].StartsWith("::")) {
						string[] names = new string[]{listens[i]};
						al.Add(names);
					} else {
						// A "::" entry is added to the array of the name before it. One with no
						// name before it throws, is logged, and is skipped.
						string[] olds = (string[])al[al.Count-1];
						string[] news = new string[olds.Length+1];
						for (int j=0;j<olds.Length;j++) {
							news[j] = olds[j];
						}
						news[olds.Length] = listens[i];
						al[al.Count-1] = news;
					}
				} catch (Exception ex) {
					Logger.log("read listeners failed");
					Logger.log(ex.Message);
					Logger.log(ex.StackTrace);
				}
			}				
			return al;
		}
		//
		// bytemanipulation methods
		// just some usefull methods to shift around bytes

		int Read_LE_DWORD(byte[] buffer,int pos)
		{
			return (buffer[pos+3] + (buffer[pos+2]<<8) + (buffer[pos+1]<<16) + (buffer[pos]<<24));
		}
	
		int Read_DWORD(byte[] buffer,int pos)
		{
			// Least significant byte first, unlike Read_LE_DWORD above.
			return (buffer[pos]) + (buffer[pos+1]<<8) + (buffer[pos+2]<<16) + (buffer[pos+3]<<24);
		} 
	
		string Read_String_new(byte[] buffer,int pos) 
		{
			string s = null;
			// The 2-byte length is high byte first. A zero length returns null; otherwise a NUL is
			// appended to the string.
			int l = buffer[pos+1] + (buffer[pos]<<8);
			if (l > 0) {
				s = System.Text.ASCIIEncoding.ASCII.GetString(buffer,pos+2,l)+'\0';					
			}
			return s;
		}


	}
}
