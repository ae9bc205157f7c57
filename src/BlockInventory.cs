/*
 * Offers one template per registered factory, passing the factory name twice plus an empty
 * dictionary; the Select is deferred, so each enumeration builds fresh BlockTemplate objects.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    public class BlockInventory
    {
        private IEnumerable<BlockTemplate> templates;

        public BlockInventory()
        {
            templates = BlockFactory.AllFactories.Select(f => new BlockTemplate(f.Name, f.Name, new Dictionary<string, string>()));
        }

        public IEnumerable<BlockTemplate> AllTemplates
        {
            get
            {
                return templates;
            }
        }
    }
}
