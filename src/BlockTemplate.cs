using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// A provider for a specific block, which allows them to be optionally renamed
    /// and partialy initialized.
    /// </summary>
    public class BlockTemplate
    {
        /// <summary>
        /// Creates a new block template.
        /// </summary>
        /// <param name="templateName">The template name.</param>
        /// <param name="blockname">The block name.</param>
        /// <param name="initializationList">The initialization list (properties).</param>
        public BlockTemplate(string templateName, string blockname, Dictionary<string, string> initializationList)
        {
            // The dictionary is stored as given, so later changes by the caller affect blocks
            // created afterwards.
            TemplateName = templateName;
            BlockName = blockname;
            InitializationList = initializationList;
        }

        /// <summary>
        /// Gets the factory for the block.
        /// </summary>
        public BlockFactory Factory { get { return BlockFactory.FromName(BlockName); } }

        /// <summary>
        /// The template name.
        /// </summary>
        public String TemplateName { get; private set; }

        /// <summary>
        /// The block name.
        /// </summary>
        public String BlockName { get; private set; }

        /// <summary>
        /// The initialzation list (properties).
        /// </summary>
        public Dictionary<string, string> InitializationList { get; private set; }

        /// <summary>
        /// Creates a new block and initializes its properties as described in the template.
        /// </summary>
        /// <returns></returns>
        public Block CreateBlock()
        {
            // FromName returns null for an unknown BlockName, so this throws
            // NullReferenceException; GetCategory and GetCustomName behave the same way.
            var block = BlockFactory.FromName(BlockName).CreateBlock();
            InitBlockProperties(block);
            return block;
        }

        /// <summary>
        /// Gets the category of the block type, as declared in its SequenceBlock attribute.
        /// </summary>
        public String GetCategory()
        {
            // Reads only the attribute's Category and ignores the assembly default domain, so the
            // result can differ from Factory.Category.
            var type = BlockFactory.FromName(BlockName).BlockType;
            var attribs = type.GetCustomAttributes(typeof(SequenceBlockAttribute), true);
            var attrib = attribs.FirstOrDefault() as SequenceBlockAttribute;

            if (attrib != null && attrib.Category != null)
                return attrib.Category;
            else
                return "";
        }

        /// <summary>
        /// Gets the custom block name.
        /// </summary>
        public String GetCustomName()
        {
            var type = BlockFactory.FromName(BlockName).BlockType;
            var attribs = type.GetCustomAttributes(typeof(SequenceBlockAttribute), true);
            var attrib = attribs.FirstOrDefault() as SequenceBlockAttribute;

            if (attrib != null && attrib.Name != null)
                return attrib.Name;
            else
                return "";
        }

        private void InitBlockProperties(Block block)
        {
            // A null list means the block keeps its defaults.
            if (InitializationList == null)
                return;

            // The flag is set around the whole loop; if ParseAs throws, it stays true on the
            // block.
            block.DisableOnChangeEvent = true;
            foreach (var property in InitializationList)
            {
                // Keys are matched case-sensitively; a key with no matching property is skipped
                // without error.
                var prop = block.Properties.FirstOrDefault(p => String.Compare(p.Name, property.Key) == 0);
                if (prop != null)
                    prop.ImmediateValue = SequenceProperty.ParseAs(prop.PropertyType, property.Value);
            }
            block.DisableOnChangeEvent = false;
        }
    }
}
