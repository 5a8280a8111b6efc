/*
 * Defines two small data holders: Fragment pairs a piece of text with an UploadSession, and Label
 * pairs a title with an active flag; each can produce a new instance carrying its values.
 */
using System;

namespace FileTransfer
{
	internal class Fragment : CloneableNode
	{
		public UploadSession Owner;
		public int Position;
		public String text = "";
		public Fragment(String text, UploadSession owner) : base()
		{
			this.text = text;
			this.Owner = owner;
		}
		public String GetText()
		{
			// Gives callers an empty string instead of null when text was set to null.
			return (this.text == null)
				? "" : this.text;
		}
		public override Object Clone()
		{
			// Only text and Owner are passed on, so the copy's Position starts at zero.
			return new Fragment(this.text, this.Owner);
		}
	}
	internal class Label
	{
		private bool active;
		private String title = "";
		public Label()
		{
		}
		public Label(String title, bool active)
		{
			this.title = title;
			this.active = active;
		}
		public String GetTitle()
		{
			return this.title;
		}
		public void SetTitle(String title)
		{
			this.title = title;
		}
		public bool GetActive()
		{
			return active;
		}
		public void SetActive(bool active)
		{
			this.active = active;
		}
		public Object Duplicate()
		{
			return new Label(this.title, this.active);
		}
	}
}
