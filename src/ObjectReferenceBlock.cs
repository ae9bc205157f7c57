using System;
using System.Linq;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Represents a block that returns an object that is in the scene.
    /// The object can later be used with special blocks such as "Property" and "Method". Example: there is an object in the scene called "Tag" (eg. GameObject.Find("Tag") in Unity),
    /// you can create an object called "Controller" with a component called "LifeController" that has a property called "Player". In the Sequence editor,
    /// one of the blocks you can use if this ObjectReference block that returns the object called "Tag", and after you can directly set the "Player" object
    /// so the controller can do other operations with this object.
    /// <br>Code example:
    /// <code>
    /// ObjectReferenceBlock obj = SequenceEditor.Instance.AddBlock("Object Reference", 100, 10) as ObjectReferenceBlock;
    /// obj.ObjectName = "Tag";
    /// </code>
    /// </br>
    /// </summary>
    [SequenceBlock("Object reference", "Value")]
    public class ObjectReferenceBlock : ValueBlock
    {
        string objectName;
        Connection getConnection;
        object obj;

        /// <summary>
        /// Represents the connection from where to get the value. This can be connected to other blocks, for instance a method that has the same type as this.
        /// Example: "public static Tag GetTag()"
        /// </summary>
        public Connection GetConnection { get { return getConnection; } }

        /// <summary>
        /// Represents an object reference that can then be used with other blocks such as "Method" (but must be of the same type).
        /// </summary>
        public ObjectReferenceBlock()
        {
            // Created once per block, so GetConnection always returns this same instance.
            getConnection = AddResult("get", null);
            // Starts empty rather than null, so Text is set to a string even before a name is
            // assigned.
            objectName = "";
            Changed += ObjectReferenceBlock_Changed;
        }

        /// <summary>
        /// Updates the block text with the object name specified in the object name property.
        /// </summary>
        public override void Init()
        {
            base.Init();
            Text = ObjectName;
        }

        /// <summary>
        /// Searches for the object in the current scene. It obtains the "script owner", that is, the game object that has the Sequence Controller component attached to it,
        /// and searches a child with the same name as the object name property. If none found, throw SequenceException.
        /// </summary>
        /// <param name="context"></param>
        public override void Init(IScriptContext context)
        {
            base.Init(context);
            // The lookup runs only here, once per script context. Get returns this cached object
            // and never searches the scene again.
            obj = context.GetScriptOwner().GetOtherGameObject(ObjectName);
            // A missing object fails when the script is initialized rather than later when a block
            // reads it.
            if (obj == null)
            {
                throw new SequenceException("ObjectName " + ObjectName + " does not exist");
            }
        }

        /// <summary>
        /// Listens to its own Changed event and updates the connections/text
        /// </summary>
        void ObjectReferenceBlock_Changed(object sender, EventArgs e)
        {
            // The handler is detached while Init runs, so any Changed raised during Init cannot
            // re-enter it and recurse. Reattaching afterwards keeps later property changes
            // refreshing the text.
            Changed -= ObjectReferenceBlock_Changed;
            Init();
            Changed += ObjectReferenceBlock_Changed;
        }

        /// <summary>
        /// Gets the object to be used in the script.
        /// </summary>
        public override object Get(IScriptContext context)
        {
            // Null until Init(context) has run, because only that method assigns obj.
            return obj;
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name that represents the object to return. This is the name of the object you see in the Unity hierarchy or in the scene.
        /// </summary>
        [BlockProperty]
        public string ObjectName
        {
            get
            {
                return objectName;
            }
            set
            {
                objectName = value;
                // This refreshes only the displayed text through the Changed handler. The object
                // itself is not looked up again until the next Init(context).
                OnChanged();
            }
        }
    }
}
