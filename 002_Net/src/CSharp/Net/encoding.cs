using System.Text;

namespace SqlBulk
{
	public class encoding
	{
		public Encoding GetEncoding(int enc)
		{
			return Encoding.GetEncoding(enc);
		}
	}
}
