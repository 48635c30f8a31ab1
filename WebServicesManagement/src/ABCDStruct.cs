/*
 * Groups four unsigned 32-bit values into one value type, which is copied on assignment.
 */
using System.Windows;

using System.Xml.XPath;

struct ABCDStruct
{
	public uint A;
	public uint B;
	public uint C;
	public uint D;
}
