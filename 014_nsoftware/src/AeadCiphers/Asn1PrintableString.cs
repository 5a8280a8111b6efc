/*
 * PrintableString element (tag 19) kept as text; encoding turns the text into bytes with
 * BufferHelper.GetBytes, and decoding turns the content back with BufferHelper.GetString.
 */
using System.Text;

namespace AeadCiphers {
internal class Asn1PrintableString : DerValue {
	#region Fields (1) 

	/// <summary>
	/// Empty until set by the constructor or by decoding.
	/// </summary>
	internal string text = "";

	#endregion Fields 

	#region Constructors (2) 

	public Asn1PrintableString()
	{
		this.expectedTag = 19;
	}

	public Asn1PrintableString(string value)
	{
		this.expectedTag = 19;
		this.text = value;
	}

	#endregion Constructors 

	#region Methods (2) 


	// Public Methods (1) 

	public override void Encode(DerEncoder encoder)
	{
		encoder.WritePrimitive(BufferHelper.GetBytes(this.text), this.expectedTag);
	}


	// Protected Methods (1) 

	protected internal override void OnDecoded()
	{
		this.text = BufferHelper.GetString(this.content);
	}

	#endregion Methods 
}
}
