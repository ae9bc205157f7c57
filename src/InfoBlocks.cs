/*
 * Two display-only blocks whose node Text mirrors one editable string: Comment for CommentBlock
 * and Title for SectionBlock. Setting the property raises Changed, and each block's handler reruns
 * Init to copy the value into Text, detaching itself meanwhile so nothing re-enters it.
 */
using System;

namespace Ixtarex.Sequences
{

    [SequenceBlock("Comment", "Info")]
    public class CommentBlock : InfoBlock
    {
        public CommentBlock()
        {
            Changed += CommentBlock_Changed;
        }


        public override void Init()
        {
            // Base Init is not called; the text is simply replaced, and becomes null while no
            // comment has been set.
            Text = Comment;
        }

        private void CommentBlock_Changed(object sender, EventArgs e)
        {
            Changed -= CommentBlock_Changed;
            Init();
            Changed += CommentBlock_Changed;
        }

        private string comment;

        [BlockProperty]
        public string Comment
        {
            get { return comment; }
            set
            {
                comment = value;
                OnChanged();
            }
        }
    }

    [SequenceBlock("Section", "Info")]
    public class SectionBlock : InfoBlock
    {
        public SectionBlock()
        {
            Changed += SectionBlock_Changed;
        }

        private void SectionBlock_Changed(object sender, EventArgs e)
        {
            Changed -= SectionBlock_Changed;
            Init();
            Changed += SectionBlock_Changed;
        }

        public override void Init()
        {
            Text = Title;
        }

        private string title;

        [BlockProperty]
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnChanged();
            }
        }
    }
}
