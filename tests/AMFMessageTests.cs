/*
 * Encodes a message with toByteArray, checks the bytes against the AMF0 layout and parses them
 * back, then checks how parse handles data it cannot read.
 */
using System;
using System.Collections;
using WipService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AMFMessageTests
{
	[Fact]
	public void EncodesEachTypeAndParsesItBack() {
		string big = new string('x', 70000);
		AMFMessage sent = new AMFMessage("localhost:b", "f", new ArrayList { "hi", big, 1.5, true, null });
		byte[] b = sent.toByteArray();

		Assert.Equal(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 }, Sub(b, 0, 8));
		Assert.Equal(sent.clockticks, BitConverter.ToInt32(b, 8));
		Assert.Equal(b.Length - 16, BitConverter.ToInt32(b, 12));
		Assert.Equal(new byte[] { 0x02, 0, 11, (byte)'l' }, Sub(b, 16, 4));
		// skip "localhost:b", "localhost", true, false, 3.0, 8.0 and "f"
		int p = 16 + (3 + 11) + (3 + 9) + 2 + 2 + 9 + 9 + (3 + 1);
		Assert.Equal(new byte[] { 0x02, 0, 2, (byte)'h', (byte)'i' }, Sub(b, p, 5));
		// 70000 is more than a two-byte length can hold, so the long string marker 0x0C with a
		// four-byte big-endian length is used: 0x00011170 = 70000.
		Assert.Equal(new byte[] { 0x0C, 0, 1, 0x11, 0x70, (byte)'x' }, Sub(b, p + 5, 6));
		p += 5 + 5 + 70000;
		// 1.5 is the number marker followed by a big-endian double, true is marker 0x01 with value
		// 0x01, and null is the lone marker 0x05.
		Assert.Equal(new byte[] { 0x00, 0x3F, 0xF8, 0, 0, 0, 0, 0, 0, 0x01, 0x01, 0x05 }, Sub(b, p, 12));
		Assert.Equal(p + 12, b.Length);

		AMFMessage got = AMFMessage.parse(b);
		Assert.Equal(sent.clockticks, got.clockticks);
		// Parsed parameters start with the seven fields written ahead of the call's own arguments.
		Assert.Equal(new object[] { "localhost:b", "localhost", true, false, 3.0, 8.0, "f", "hi", big, 1.5, true, null },
			Params(got));
	}

	[Fact]
	public void ParseRejectsWhatItCannotRead() {
		Assert.Null(AMFMessage.parse(new byte[32]));

		byte[] b = new byte[] { 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 3 };
		Assert.Contains("UntypedObject", Assert.Throws<Exception>(() => AMFMessage.parse(b)).Message);
		// Marker 0x03 at offset 16 is an AMF0 object, which parse refuses by name; 0x42 is 66, a
		// marker it has no case for.
		b[16] = 0x42;
		Assert.Equal("Unknown type:66", Assert.Throws<Exception>(() => AMFMessage.parse(b)).Message);
	}

	static byte[] Sub(byte[] b, int start, int length) {
		byte[] s = new byte[length];
		Array.Copy(b, start, s, 0, length);
		return s;
	}

	static object[] Params(AMFMessage amf) {
		object[] o = new object[amf.Length()];
		for (int i = 0; i < o.Length; i++)
			o[i] = amf.getParam(i);
		return o;
	}
}
