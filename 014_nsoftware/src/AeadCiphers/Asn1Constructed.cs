/*
 * Base for constructed DER elements whose content is a run of child elements, each created by the
 * subclass through CreateChild. ParseContent can be called repeatedly as more input arrives: an
 * unfinished last child is resumed, and each finished child is passed to AdvanceAfterChild. That
 * method adds the child's size to a running total and marks the parent complete once the total
 * reaches the declared length, or, for indefinite length, once a 00 00 end marker follows.
 */
namespace AeadCiphers {
internal abstract partial class Asn1Constructed : DerValue {
	#region Fields (1) 

	/// <summary>
	/// Bytes of finished children counted so far, compared with contentLength to detect the end of
	/// a definite-length body.
	/// </summary>
	private int consumedLength;

	#endregion Fields 

	#region Methods (7) 


	// Public Methods (4) 

	public abstract override void Encode(DerEncoder encoder);
	/// <summary>
	/// Children in parse or insertion order; GetChild casts the entries back to DerValue.
	/// </summary>
	internal ScpIO.ObjectList children = new ScpIO.ObjectList();
    public Asn1Constructed()
	{
		// Default tag 49 (0x31) is a constructed SET; subclasses may set another.
		this.expectedTag = 49;
	}

    public void AddChild(DerValue child)
	{
		this.children.Add(child);
	}

    public int GetChildCount()
	{
		return this.children.Count;
	}

	public DerValue GetChild(int index)
	{
		return (DerValue)this.children[index];
	}


	// Protected Methods (1) 

	protected internal override int ParseContent(byte[] data, int offset)
	{
		while (!this.isComplete)
		{
            DerValue child;
            int count = this.children.Count;
            // A child left unfinished by an earlier call is continued rather than replaced, so
            // input can be fed in pieces.
            if (count > 0 && !this.GetChild(count - 1).isComplete)
			{
				child = this.GetChild(count - 1);
			}
			else
			{
				child = this.CreateChild();
				this.children.Add(child);
			}
			// Children are parsed without a tag check; the tag actually read is adopted once the
			// child completes.
			child.SetVerifyTag(false);
			offset = child.ParseAt(data, offset);
			if (!child.isComplete)
			{
				// Input ran out inside this child; returning the offset reached lets a later call
				// resume it.
				return offset;
			}
			child.AdoptParsedTag();
			// The child's full size is header plus content, e.g. 2 + 5 = 7 for a short-form child
			// with 5 content bytes.
			offset = this.AdvanceAfterChild(child.headerLength + child.contentLength, data, offset);
		}
		return offset;
	}


	// Helper Methods (2) 

	protected internal int AdvanceAfterChild(int childLength, byte[] data, int offset)
	{
		this.consumedLength += childLength;
		if (this.isIndefinite)
		{
			// For indefinite length the body ends at two zero bytes after a child, and they are
			// consumed here; with fewer than two bytes left the element stays incomplete.
			if ((data.Length > (offset + 1)) && (this.ReadByte(data, offset) == 0) && (this.ReadByte(data, offset + 1) == 0))
			{
				this.isComplete = true;
				offset += 2;
			}
		}
		else if (this.consumedLength >= this.contentLength)
		{
			this.isComplete = true;
		}
		return offset;
	}

	protected internal abstract DerValue CreateChild();

	#endregion Methods 
}
}
