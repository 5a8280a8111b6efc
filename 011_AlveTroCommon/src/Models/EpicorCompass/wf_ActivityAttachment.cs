/*
 * Holds an activity's attachment as a byte array with its file name and a split date and time. The
 * second class holds attachment text in rows keyed by activity id, attachment id and a sequence
 * number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityAttachment
    {
        public int ActivityAttachmentId { get; set; }
        public int ActivityId { get; set; }
        public NullableDateTime ActivityTime { get; set; }
        public NullableDateTime ActivityDate { get; set; }
        public byte[] Attachment { get; set; }
        public string FileName { get; set; }
    }

    public class wf_ActivityAttachmentData
    {
        public int ActivityId { get; set; }
        public int ActivityAttachmentId { get; set; }
        public int SequenceId { get; set; }
        public string AttachmentData { get; set; }
    }
}
