/*
 * Holds an ARGB colour as four integer channels, built from raw 16-bit values or from a WPF Color,
 * and converts it to and from one comma-separated text form. WriteXml and ToString produce the
 * same layout that ReadXml parses back.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Media;

namespace fit.BookDesigner
{
    [SerializableAttribute]
    public class Colour
    {
        public Colour()
        {
        }
        public Colour(UInt16 a, UInt16 r, UInt16 g, UInt16 b)
        {
            this.A = a;
            this.R = r;
            this.G = g;
            this.B = b;
        }
        public int A;
        public int R;
        public int G;
        public int B;

        /// <summary>
        /// Each Color byte is widened to ushort, so channels built this way stay within 0 to 255.
        /// </summary>
        public Colour(System.Windows.Media.Color color)
            : this((ushort)color.A, (ushort)color.R, (ushort)color.G, (ushort)color.B)
        {
        }

        public void WriteXml(XmlWriter writer)
        {
            // Channels are written in A,R,G,B order, e.g. opaque red gives "255,255,0,0".
            writer.WriteString(string.Format("{0},{1},{2},{3}", A, R, G, B));
        }

        public void ReadXml(XmlReader reader)
        {
            string value = reader.ReadString();
            string[] values = value.Split(',');
            // Text that does not split into exactly four parts leaves the current channels
            // unchanged; a non-numeric part makes int.Parse throw.
            if (values.Length == 4)
            {
                A = (UInt16)int.Parse(values[0]);
                R = (UInt16)int.Parse(values[1]);
                G = (UInt16)int.Parse(values[2]);
                B = (UInt16)int.Parse(values[3]);
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}", A, R, G, B);
        }
    }
}
