/*
 * Builds a Sequence graph from XML that comes from a file, a string, a stream or an XDocument.
 * Every public entry point creates a fresh loader instance, and that instance's private FromXml
 * loads the blocks, registers each one by its Id, then resolves the links and adds them in
 * priority order. When conversion is requested, it walks the state graph from the entry state and
 * rewrites each state transition into event, expression, if and change-state blocks.
 * Sub-state-machine files are located relative to the Sequences folder of the enclosing file. The
 * file manager is static and shared, so passing one to FromFile replaces it for every later load.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.IO;
using Ixtarex.Util;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Ixtarex.Sequences
{
    public class SequenceLoader
    {
        /// <summary>
        /// Forwarded to the nested FromFile calls made for sub-state machines. The block-adding
        /// step uses the matching argument of the private FromXml, which the public path sets to
        /// this same value.
        /// </summary>
        public bool LoadBlockSerialHints { get; private set; }
        /// <summary>
        /// When true, LoadLink requires an Id attribute on every Link element and stores it as the
        /// link's serial hints.
        /// </summary>
        public bool LoadLinkSerialHints { get; private set; }
        public bool LoadStyles { get; private set; }
        /// <summary>
        /// When true, FromXml rewrites the loaded state graph into event-driven blocks after all
        /// links are added.
        /// </summary>
        public bool ConvertStateMachineToSequence { get; private set; }
        /// <summary>
        /// Empty for string, stream and XDocument loads. It becomes the Sequence's path and the
        /// base for locating sub-state-machine files.
        /// </summary>
        public string FilePath { get; private set; }


        /// <summary>
        /// Shared by every load in the process. The getter creates it lazily, and FromFile replaces
        /// it whenever a manager is passed in.
        /// </summary>
        private static ISequenceFileManager sequenceFileManager = null;

        public static ISequenceFileManager SequenceFileManager
        {
            get
            {
                // The first access without an injected manager creates a SequenceFileManager,
                // which every later call then reuses.
                if (sequenceFileManager == null)
                {
                    sequenceFileManager = new SequenceFileManager();
                }
                return sequenceFileManager;
            }
        }

        /// <summary>
        /// The path is made absolute so that, once it becomes FilePath, sub-state-machine files can
        /// be found relative to its Sequences folder.
        /// </summary>
        public static Sequence FromFile(string path, IScriptContext context, bool loadBlockSerialHints, bool loadLinkSerialHints = false, bool loadStyles = false, bool convertStateMachineToSequence = false, ISequenceFileManager fileManager = null)
        {
            path = Path.GetFullPath(path);

            // An injected manager replaces the static one for good, including for the nested loads
            // made while converting sub-state machines.
            if (fileManager != null)
            {
                sequenceFileManager = fileManager;
            }

            // The stream is closed only after FromStream has loaded the whole document.
            using (Stream stream = SequenceFileManager.GetFileStreamRead(path)) // Read
            {
                return FromStream(stream, context, loadBlockSerialHints, loadLinkSerialHints, loadStyles, convertStateMachineToSequence, path);
            }
        }

        public static Sequence FromString(string text, IScriptContext context, bool loadBlockSerialHints = false, bool loadLinkSerialHints = false, bool loadStyles = false, bool convertStateMachineToSequence = false)
        {
            // Removes this three-character prefix when present; Substring(3, Count - 3) keeps
            // everything after it.
            if (text.StartsWith("ï»¿"))
            {
                text = text.Substring(3, text.Count()-3);
            }

            byte[] buffer = Encoding.UTF8.GetBytes(text);
            MemoryStream stream = new MemoryStream();
            stream.Write(buffer, 0, buffer.Count());
            // Without rewinding, the position would sit at the end after Write and XmlReader would
            // see no content.
            stream.Seek(0, SeekOrigin.Begin);

            return FromStream(stream, context, loadBlockSerialHints, loadLinkSerialHints, loadStyles, convertStateMachineToSequence);
        }

        public static Sequence FromStream(Stream stream, IScriptContext context, bool loadBlockSerialHints, bool loadLinkSerialHints = false, bool loadStyles = false, bool convertStateMachineToSequence = false, string path = "")
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                // SetLineInfo records line and column positions on every loaded node.
                XDocument document = XDocument.Load(reader, LoadOptions.SetLineInfo);
                return FromXml(document, context, loadBlockSerialHints, loadLinkSerialHints, loadStyles, convertStateMachineToSequence, path);
            }
        }

        public static Sequence FromXml(XDocument document, IScriptContext context, bool loadBlockSerialHints, bool loadLinkSerialHints = false, bool loadStyles = false, bool convertStateMachineToSequence = false, string path = "")
        {
            // The object initializer runs after the private constructor, so these values override
            // its defaults; the new instance starts with an empty block id map.
            return (new SequenceLoader
            {
                LoadBlockSerialHints = loadBlockSerialHints,
                LoadLinkSerialHints = loadLinkSerialHints,
                LoadStyles = loadStyles,
                ConvertStateMachineToSequence = convertStateMachineToSequence,
                FilePath = path
            }).FromXml(document, context, "", loadBlockSerialHints, loadLinkSerialHints, loadStyles);
        }

        private SequenceLoader()
        {
            // This changes the culture of the calling thread for the rest of its life, not just
            // during the load, so later culture-sensitive parsing and formatting on that thread
            // also become invariant.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            blockIds = new Dictionary<string, Block>();
            LoadLinkSerialHints = false;
            LoadStyles = false;
            ConvertStateMachineToSequence = false;
            FilePath = "";
        }
        /// <summary>
        /// Used as the sender class of generated event blocks and as the class of the generated
        /// State property block.
        /// </summary>
        public static string SEQUENCE_COMPONENT_TXT = "Ixtarex.Engine.SequenceComponent"; // This is to avoid having a dependency to SequenceComponent.cs class
        public static string STATE_MACHINE_LAYER_TXT = "_GeneratedStateMachine";
        public static string SUB_STATE_MACHINE_GENERATED_SUFFIX = "_Generated";

        /// <summary>
        /// Blocks are loaded before links because links are resolved through blockIds, which
        /// LoadBlock fills. parentState is non-empty only for sub-state-machine loads.
        /// </summary>
        private Sequence FromXml(XDocument document, IScriptContext context, string parentState = "", bool loadBlockSerialHints = false, bool loadLinkSerialHints = false, bool loadStyles = false)
        {
            sequence = new Sequence(FilePath);

            // The document needs a Sequence root with Blocks and Links children. If one is
            // missing, Element returns null and the chained call throws NullReferenceException.
            XAttribute defaultDomain = document.Element("Sequence").Attribute("DefaultDomain");
            if (defaultDomain != null)
            {
                sequence.DefaultDomain = defaultDomain.Value;
            }

            // Each child of Blocks is one block, and its element name selects the block type.
            IEnumerable<XElement> blocksElementsEnum = document.Element("Sequence").Element("Blocks").Elements();
            foreach (XElement blockElement in blocksElementsEnum) // Load Blocks
            {
                Block block = LoadBlock(blockElement, context, loadStyles);
                // A null result is an InfoBlock that was skipped because styles are not being
                // loaded.
                if (block != null)
                {
                    sequence.AddBlock(block, loadBlockSerialHints);
                }
            }

            IEnumerable<XElement> links = document.Element("Sequence").Element("Links").Elements("Link");
            // Links whose source or target cannot be resolved come back null and are dropped here.
            IEnumerable<Link> linksEnum = from e in links
                                          select LoadLink(e) into l
                                          where l != null
                                          select l;

            // The LINQ ordering is stable, so links with equal Priority keep their document order.
            // For example, priorities 2, 1, 2 in the file add the 1 first, then the two 2s in file
            // order.
            IOrderedEnumerable<Link> linksEnumOrdered = from l in linksEnum
                                                        orderby l.Priority
                                                        select l;

            foreach (Link link in linksEnumOrdered)
            {
                sequence.AddLink(link);
            }

            // Conversion needs every block and link in place because it follows the state blocks'
            // outgoing links. The visited and generated-event lists are reset for each load.
            if (ConvertStateMachineToSequence)
            {
                // Search entry state and convert to sequence
                addedNodesList = new List<StateBlock>();
                eventBlocksList = new List<EventBlock>();
                constantBlocksList = new List<ConstantBlock>();
                StateBlock entryState = sequence.GetEntryStateBlock();
                // Nothing is converted when the sequence has no entry state.
                if (entryState != null)
                {
                    ConvertStateToSequence(sequence, entryState, context, parentState);
                }
            }

            if (parentState == "") // Only sort event blocks if it's not a sub-sequence
            {
                sequence.SortEventBlocks();
            }

            return sequence;
        }

        /// <summary>
        /// Maps each block element's Id attribute to the created block, and FindConnection resolves
        /// link endpoints through it. Dictionary.Add throws ArgumentException on a repeated Id.
        /// </summary>
        private Dictionary<string, Block> blockIds;
        /// <summary>
        /// The sequence under construction. GetAvailableBlockId and GetAvailableLinkId scan it, so
        /// FromXml must have run first.
        /// </summary>
        private Sequence sequence;
        List<ConstantBlock> constantBlocksList;
        /// <summary>
        /// Event blocks generated by ConvertStateToSequence. A state whose name already appears in
        /// one of their StatesList is not converted again.
        /// </summary>
        List<EventBlock> eventBlocksList;
        /// <summary>
        /// States already visited by ConvertStateToSequence, which keeps cycles in the state graph
        /// from recursing forever.
        /// </summary>
        List<StateBlock> addedNodesList;

        private void CreateDefaultBlockStyle(Block block, bool setStateMachineLayer = true)
        {
        }

        private void CreateDefaultLinkStyle(Link link)
        {
        }

        /// <summary>
        /// Returns the prefix of file up to and including its last Sequences folder. Separators are
        /// normalised only for the search, and the prefix is cut from the original string. For
        /// example, "C:/Data/Sequences/Sub/a.xml" matches at index 7 and yields
        /// "C:/Data/Sequences/", which is 7 + 11 characters.
        /// </summary>
        private static string GetSequenceFolderLocation(string file)
        {
            int index = file.Replace('/', '\\').LastIndexOf("\\Sequences\\");

            if (index != -1)
            {
                return file.Substring(0, index + ("\\Sequences\\").Length);
            }

            // With no Sequences folder, callers combine an empty base with the sub-machine path,
            // which leaves that path unchanged.
            return "";
        }

        /// <summary>
        /// Loads the file named by a sub-state-machine block as a converted sequence, qualifies its
        /// state names with the enclosing state path, strips its start entry, and returns its
        /// global fragment.
        /// </summary>
        public static SequenceFragment CreateSubStateMachineBlocks(SubStateMachineBlock state, string filePath, bool loadStyles, IScriptContext context, string parentState = "")
        {
            // A block without a SubStateMachine value throws SequenceException before any file is
            // opened.
            if (state.SubStateMachine == null)
            {
                throw new SequenceException("SubStateMachineBlock " + state.Text + " has no SubStateMachine parameter set");
            }
            
            // Path.Combine returns the second part unchanged when it is already rooted.
            string relPath = Path.Combine(GetSequenceFolderLocation(filePath), state.SubStateMachine);

            using (Stream stream = SequenceFileManager.GetFileStreamRead(relPath))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    // Prepare state prefix
                    string statePrefix = state.State;
                    // Nested machines build dotted paths: parentState "Main" and state "Walk" give
                    // the prefix "Main.Walk".
                    if (parentState != "")
                    {
                        statePrefix = parentState + "." + statePrefix;
                    }
                    SequenceLoader loader = new SequenceLoader();
                    loader.ConvertStateMachineToSequence = true;
                    loader.LoadStyles = loadStyles;
                    loader.FilePath = relPath;
                    XDocument document = XDocument.Load(reader, LoadOptions.SetLineInfo);
                    // Passing the prefix as parentState marks this as a sub-sequence, so its event
                    // blocks are not sorted and block serial hints are not loaded.
                    Sequence subSequence = loader.FromXml(document, context, statePrefix, loadStyles: loadStyles);

                    // Prepare sub state machine blocks
                    foreach (EventBlock eventBlock in subSequence.Blocks.OfType<EventBlock>())
                    {
                        // Only events tied to specific states are rewritten. For example,
                        // StatesList ["Idle","Run"] with prefix "Main.Walk" becomes States
                        // "Main.Walk.Idle,Main.Walk.Run".
                        if (eventBlock.StatesList.Count > 0)
                        {
                            eventBlock.States = string.Join(",", eventBlock.StatesList.Select(name => statePrefix + "." + name).ToArray());
                        }
                    }

                    // Change-state targets and state names get the same prefix, so they match the
                    // rewritten event states; empty names stay empty.
                    foreach (ChangeStateBlock change in subSequence.Blocks.OfType<ChangeStateBlock>())
                    {
                        if (change.State != "")
                            change.State = statePrefix + "." + change.State;
                    }

                    foreach (StateBlock stateBlock in subSequence.Blocks.OfType<StateBlock>())
                    {
                        if (stateBlock.State != "")
                            stateBlock.State = statePrefix + "." + stateBlock.State;
                    }

                    // The converted sub-sequence must contain a SequenceStart event with at least
                    // one outgoing link; otherwise entryBlock is null or First throws.
                    EventBlock entryBlock = subSequence.Blocks.OfType<EventBlock>().FirstOrDefault(b => b.Text == "SequenceStart");

                    // Removes the first block the start event feeds and then the start event
                    // itself, so the returned fragment carries no SequenceStart entry.
                    subSequence.RemoveBlock(entryBlock.OutConnection.Links.First().Target.Block);
                    subSequence.RemoveBlock(entryBlock);

                    SequenceFragment subFragment = subSequence.GetGlobalFragment();

                    // Remove possible links marked as errors
                    subFragment.RemoveDanglingLinks();

                    return subFragment;
                }
            }
        }

        /// <summary>
        /// Turns one state, and recursively every state reachable from it, into blocks: an entry or
        /// enter event plus, for each outgoing transition, a change-state block guarded by that
        /// transition's condition. Recursion goes depth first along outgoing links and stops at
        /// states already in addedNodesList.
        /// </summary>
        private void ConvertStateToSequence(Sequence sequence, StateBlock state, IScriptContext context, string parentState = "")
        {
            // The state is marked before any recursion, so a cycle leading back to it terminates.
            addedNodesList.Add(state);

            // The name is read before the master-state substitution below, so the generated events
            // use this block's own state name.
            string stateName = state.State;

            // A sub-state machine's file is loaded and converted in full, then attached to the
            // block. FromFile reads it through the shared file manager.
            if (state is SubStateMachineBlock)
            {
                SubStateMachineBlock subState = state as SubStateMachineBlock;
                string fullpath = Path.Combine(GetSequenceFolderLocation(FilePath), subState.SubStateMachine);
                Sequence sub = SequenceLoader.FromFile(fullpath, context, LoadBlockSerialHints, LoadLinkSerialHints, LoadStyles, true);
                subState.SetSubSequence(sub);
            }

            // When the sequence has a master block for this state, the master's outgoing links are
            // followed instead of this block's.
            StateBlock masterState = sequence.GetMasterStateBlock(state);
            if (masterState != null)
            {
                state = masterState;
            }

            // An event already listing this state name means the state was converted through
            // another block with the same name, so nothing is generated twice.
            var existingEventBlock = eventBlocksList.FirstOrDefault(e => e.StatesList.Count > 0 && e.StatesList.Contains(stateName));
            if (existingEventBlock != null)
            {
                return;
            }

            // Create event block to launch on enter state
            EventBlock eventBlock = new EventBlock();
            CreateDefaultBlockStyle(eventBlock);
            eventBlock.SenderClassName = SEQUENCE_COMPONENT_TXT;
            // The Entry state starts from SequenceStart and lists no state; every other state uses
            // PostEnterState filtered to its own name.
            if (stateName == "Entry")
            {
                eventBlock.EventName = "SequenceStart";
            }
            else
            {
                eventBlock.EventName = "PostEnterState";
                eventBlock.StatesList.Add(stateName);
            }
            // Init() then Init(context) is the order used for every generated block, matching the
            // context-dependent initialisation LoadBlock applies to script blocks.
            eventBlock.Init();
            eventBlock.Init(context);

            bool createdEnter = false;
            // The point the next transition is chained from. It starts at the enter event and
            // moves to the False output of each conditional transition, so conditions are tried
            // one after another in the order of the state's outgoing links.
            Connection leftConnection = eventBlock.OutConnection;

            // Built up front, but added to the sequence only if the state has at least one
            // conditional transition.
            EventBlock changeEventBlock = new EventBlock();
            CreateDefaultBlockStyle(changeEventBlock);
            changeEventBlock.SenderClassName = SEQUENCE_COMPONENT_TXT;
            changeEventBlock.EventName = "UpdateState";
            changeEventBlock.StatesList.Add(stateName);
            changeEventBlock.Init();
            changeEventBlock.Init(context);

            bool createdChange = false;

            // A state with no outgoing links adds no blocks at all, because the enter event is
            // inserted on the first link.
            foreach (Link link in state.OutConnection.Links)
            {
                // If first, insert onenter event block
                if (!createdEnter)
                {
                    createdEnter = true;
                    sequence.AddBlock(eventBlock);
                    eventBlocksList.Add(eventBlock);
                }

                Link eventBlockTolink = null;

                // Every transition target must be a StateBlock; any other block type throws
                // InvalidCastException here.
                StateBlock to = (StateBlock)link.Target.Block;
                string toName = to.State;

                // Create a change state block
                ChangeStateBlock changeBlock = new ChangeStateBlock();
                // One change-state block per transition, set to the target state's name.
                CreateDefaultBlockStyle(changeBlock);
                changeBlock.State = toName;
                changeBlock.Init();
                changeBlock.Init(context);
                sequence.AddBlock(changeBlock);

                // A non-empty link text is treated as a condition expression that guards the
                // transition.
                if (!string.IsNullOrEmpty(link.Text))
                {
                    // Create an expression block
                    ExpressionBlock expBlock = new ExpressionBlock();
                    CreateDefaultBlockStyle(expBlock);
                    expBlock.ExpressionString = link.Text;
                    expBlock.Init();
                    expBlock.Init(context);
                    sequence.AddBlock(expBlock);

                    foreach (Connection cParam in expBlock.GetParameterConnections())
                    {
                        // Parameter names are split on ':'. A single part is a variable; more
                        // parts describe a property read from the right, so "Player:Health" gives
                        // class Player and property Health, and "hero:Player:Health" also gives
                        // instance hero.
                        var paramNames = cParam.Name.Split(':');
                        Connection conFrom = null;

                        if (paramNames.Length == 1) // Variable
                        {
                            VariableBlock variable = new VariableBlock();
                            CreateDefaultBlockStyle(variable);
                            variable.VariableName = cParam.Name;
                            variable.Init();
                            variable.Init(context); // Create Properties
                            sequence.AddBlock(variable);
                            conFrom = variable.GetConnection;
                        }
                        else // Property
                        {
                            PropertyBlock property = new PropertyBlock();
                            CreateDefaultBlockStyle(property);
                            property.PropertyName = paramNames[paramNames.Length - 1];
                            if (paramNames.Length > 1)
                            {
                                property.ClassName = paramNames[paramNames.Length - 2];
                            }
                            if (paramNames.Length > 2)
                            {
                                property.InstanceName = paramNames[paramNames.Length - 3];
                            }
                            property.Init();
                            property.Init(context); // Create Properties
                            sequence.AddBlock(property);

                            // The expression's parameter is renamed to the bare property name, for
                            // example "Player:Health" to "Health".
                            expBlock.RenameParam(cParam.Name, property.PropertyName.Value);

                            conFrom = property.GetConnection;
                        }
                        // Each expression parameter is fed from its variable or property block.
                        Link tempLink = new Link(conFrom, cParam);
                        CreateDefaultLinkStyle(tempLink);
                        sequence.AddLink(tempLink);
                    }

                    // Create an if block
                    ScriptBlock ifBlock = (ScriptBlock)BlockFactory.FromType(typeof(IfBlock)).CreateBlock();
                    CreateDefaultBlockStyle(ifBlock);
                    ifBlock.Init();
                    ifBlock.Init(context);
                    sequence.AddBlock(ifBlock);

                    // Insert onout event block
                    if (!createdChange)
                    {
                        // The UpdateState event is inserted once per state and wired only to the
                        // first condition; later conditions are reached through the False chain.
                        createdChange = true;
                        sequence.AddBlock(changeEventBlock);
                        eventBlocksList.Add(changeEventBlock);

                        eventBlockTolink = new Link(changeEventBlock.OutConnection, expBlock.InConnection);
                        CreateDefaultLinkStyle(eventBlockTolink);
                        sequence.AddLink(eventBlockTolink);
                    }

                    // With transitions A ("x"), B ("y") and C (no text), the enter event runs x,
                    // x's False runs y, and y's False switches to C.
                    eventBlockTolink = new Link(leftConnection, expBlock.InConnection);
                    CreateDefaultLinkStyle(eventBlockTolink);
                    sequence.AddLink(eventBlockTolink);

                    eventBlockTolink = new Link(expBlock.OutConnection, ifBlock.GetConnection("In"));
                    CreateDefaultLinkStyle(eventBlockTolink);
                    sequence.AddLink(eventBlockTolink);
                    eventBlockTolink = new Link(expBlock.ResultConnection, ifBlock.GetConnection("Bool"));
                    CreateDefaultLinkStyle(eventBlockTolink);
                    sequence.AddLink(eventBlockTolink);
                    eventBlockTolink = new Link(ifBlock.GetConnection("True"), changeBlock.InConnection);
                    CreateDefaultLinkStyle(eventBlockTolink);
                    sequence.AddLink(eventBlockTolink);

                    // The next transition hangs off this condition's False output.
                    leftConnection = ifBlock.GetConnection("False");
                }
                else if (state is SubStateMachineBlock)
                {
                    // Create an expression block
                    ExpressionBlock expBlock = new ExpressionBlock();
                    // An unconditional transition out of a sub-state machine is guarded by State
                    // == Exit. The constant "Exit" and the component's State property feed the
                    // expression's Exit and State parameters.
                    CreateDefaultBlockStyle(expBlock);
                    expBlock.ExpressionString = "State == Exit";
                    expBlock.Init();
                    expBlock.Init(context);
                    sequence.AddBlock(expBlock);

                    ConstantBlock constBlock = new ConstantBlock();
                    constBlock.ConstantValue = "Exit";
                    CreateDefaultBlockStyle(constBlock);
                    constBlock.Init();
                    constBlock.Init(context);
                    sequence.AddBlock(constBlock);
                    Link tempLink = new Link(constBlock.GetConnection("get"), expBlock.FindParameter("Exit"));
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);

                    PropertyBlock property = new PropertyBlock();
                    CreateDefaultBlockStyle(property);
                    property.PropertyName = "State";
                    property.ClassName = SEQUENCE_COMPONENT_TXT;
                    property.Init();
                    property.Init(context);
                    sequence.AddBlock(property);
                    tempLink = new Link(property.GetConnection, expBlock.FindParameter("State"));
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);

                    // Create an if block
                    ScriptBlock ifBlock = (ScriptBlock)BlockFactory.FromType(typeof(IfBlock)).CreateBlock();
                    CreateDefaultBlockStyle(ifBlock);
                    ifBlock.Init();
                    ifBlock.Init(context);
                    sequence.AddBlock(ifBlock);

                    
                    // Wired straight from the enter event rather than from leftConnection, and
                    // leftConnection is left unchanged.
                    tempLink = new Link(eventBlock.OutConnection, expBlock.InConnection);
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);
                    tempLink = new Link(expBlock.OutConnection, ifBlock.GetConnection("In"));
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);
                    tempLink = new Link(expBlock.ResultConnection, ifBlock.GetConnection("Bool"));
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);
                    tempLink = new Link(ifBlock.GetConnection("True"), changeBlock.InConnection);
                    CreateDefaultLinkStyle(tempLink);
                    sequence.AddLink(tempLink);
                }
                else
                {
                    // A plain transition switches state directly from the current chain point: the
                    // enter event, or the False output of the last condition before it.
                    Link link2 = new Link(leftConnection, changeBlock.InConnection);
                    CreateDefaultLinkStyle(link2);
                    sequence.AddLink(link2);
                }

                // Target states not yet visited are converted next; the recursive call passes no
                // parentState.
                if (!addedNodesList.Contains((StateBlock)link.Target.Block))
                {
                    ConvertStateToSequence(sequence, (StateBlock)link.Target.Block, context);
                }
            }
        }

        /// <summary>
        /// The element's local name serves as both template names, and its attributes and child
        /// elements become the initial property values.
        /// </summary>
        private BlockTemplate CreateBlockTemplate(XElement blockElement)
        {
            string blockName = blockElement.Name.LocalName;
            Dictionary<string, string> propertyList = GetElementInitList(blockElement);
            BlockTemplate template = new BlockTemplate(blockName, blockName, propertyList);
            return template;
        }

        private Block LoadBlock(XElement blockElement, IScriptContext context, bool loadStyle)
        {
            BlockTemplate template = CreateBlockTemplate(blockElement);

            // InfoBlock types are skipped before their Id is registered, so links touching them
            // later resolve to null and are dropped.
            if (!loadStyle && typeof(InfoBlock).IsAssignableFrom(template.Factory.BlockType))
            {
                return null;
            }

            Block block = template.CreateBlock();

            // Blocks whose template leaves Text null are labelled with the element name.
            if (block.Text == null)
            {
                block.Text = template.BlockName;
            }

            // Every block element needs an Id attribute, or .Value throws NullReferenceException.
            // The Id is kept as serial hints regardless of LoadBlockSerialHints.
            string blockId = blockElement.Attribute("Id").Value;

            blockIds.Add(blockId, block);
            block.SerialHints = new SerialHints(blockId);

            // Create Properties
            
            block.Init();
            // Context-dependent initialisation runs only for script blocks, and only when a
            // context is supplied.
            if (context != null && block is ScriptBlock)
            {
                ((ScriptBlock)block).Init(context);
            }

            return block;
        }

        /// <summary>
        /// Returns null when either endpoint is unknown, so callers must filter the result.
        /// </summary>
        private Link LoadLink(XElement linkElement)
        {
            Link link = null;
            // Source and Target attributes are required, in the form blockId.connectionName.
            Connection conFrom = FindConnection(linkElement.Attribute("Source").Value);
            Connection conTo = FindConnection(linkElement.Attribute("Target").Value);
            if (conFrom != null && conTo != null)
            {
                link = new Link(conFrom, conTo);
                if (linkElement.Attribute("Text") != null)
                {
                    link.Text = linkElement.Attribute("Text").Value.Trim();
                }
                if (linkElement.Attribute("Priority") != null)
                {
                    // Surrounding whitespace is trimmed, and a value that is not an integer throws
                    // FormatException.
                    link.Priority = Convert.ToInt32(linkElement.Attribute("Priority").Value.Trim(), CultureInfo.InvariantCulture);
                }

                // Link Ids are read only when requested, so without the flag Link elements need no
                // Id attribute.
                if (LoadLinkSerialHints)
                {
                    string linkId = linkElement.Attribute("Id").Value;
                    link.SerialHints = new SerialHints(linkId);
                }
            }
            return link;
        }

        /// <summary>
        /// Splits at the last dot because block ids contain dots themselves: "3.12.Out" gives block
        /// "3.12" and connection "Out". A string with no dot makes Substring(0, -1) throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private Connection FindConnection(string str)
        {
            // removes the last '.' that divides the names of block and connection
            int dot = str.LastIndexOf('.');
            string blockName = str.Substring(0, dot);
            string connectionName = str.Substring(dot + 1);
            if (!blockIds.ContainsKey(blockName)) { return null; }
            Block block = blockIds[blockName];
            // Null when the block has no connection with that name.
            return block.Connections.FirstOrDefault(c => c.Name == connectionName);
        }

        /// <summary>
        /// Builds the blockId.connectionName form that FindConnection parses, giving the block an
        /// id first if it has none.
        /// </summary>
        private string GetConnectionId(Connection connection)
        {
            if (connection.Block.SerialHints == null)
            {
                connection.Block.SerialHints = new SerialHints(GetAvailableBlockId());
            }
            return string.Format("{0}.{1}", connection.Block.SerialHints.Id, connection.Name);
        }

        /// <summary>
        /// Attributes and child elements share one dictionary, so &lt;Foo
        /// Id="3.1"&gt;&lt;Text&gt;hi&lt;/Text&gt;&lt;/Foo&gt; gives Id=3.1 and Text=hi. A child's
        /// value is its concatenated text, and a name used both as an attribute and as a child
        /// makes ToDictionary throw ArgumentException.
        /// </summary>
        private Dictionary<string, string> GetElementInitList(XElement element)
        {
            IEnumerable<NameValuePair<string, string>> attributes = element.Attributes().Select(a => new NameValuePair<string, string>(a.Name.LocalName, a.Value));
            IEnumerable<NameValuePair<string, string>> elements = element.Elements().Select(e => new NameValuePair<string, string>(e.Name.LocalName, e.Value));
            return attributes.Concat(elements).ToDictionary(e => e.Name, e => e.Value);
        }

        /// <summary>
        /// Makes sure the block has serial hints with an id, creating either part on demand, and
        /// returns that id.
        /// </summary>
        private string GetBlockId(Block block)
        {
            if (block.SerialHints == null)
            {
                block.SerialHints = new SerialHints(GetAvailableBlockId());
            }

            if (block.SerialHints.Id == null)
            {
                block.SerialHints.Id = GetAvailableBlockId();
            }

            return block.SerialHints.Id;
        }

        /// <summary>
        /// Works like GetBlockId for links, except that an existing hint with a null Id is returned
        /// as is.
        /// </summary>
        private string GetLinkId(Link link)
        {
            if (link.SerialHints == null)
            {
                link.SerialHints = new SerialHints(GetAvailableLinkId());
            }
            return link.SerialHints.Id;
        }

        /// <summary>
        /// Zero-pads both dot-separated parts of the id to six characters so string order follows
        /// numeric order: "7.42" becomes "000007000042". Parts after the second are ignored, and an
        /// id without a dot throws IndexOutOfRangeException.
        /// </summary>
        private string GetComparableBlockId(Block block)
        {
            GetBlockId(block);
            string[] splittedId = block.SerialHints.Id.Split('.');
            return splittedId[0].PadLeft(6, '0') + splittedId[1].PadLeft(6, '0');
        }

        private string GetComparableLinkId(Link link)
        {
            GetLinkId(link);
            string[] splittedId = link.SerialHints.Id.Split('.');
            return splittedId[0].PadLeft(6, '0') + splittedId[1].PadLeft(6, '0');
        }

        /// <summary>
        /// Serialises every property with a non-null value as an element named after it, sorted by
        /// name.
        /// </summary>
        private IEnumerable<XElement> CreateBlockPropertyElements(Block block)
        {
            return from p in block.Properties
                   where p.ImmediateValue != null
                   orderby p.Name
                   select new XElement(p.Name, p.ImmediateValue);
        }

        /// <summary>
        /// Probes machine.0, machine.1 and so on, and returns the first id no block in the sequence
        /// uses; with machine.0 and machine.1 taken, it returns machine.2.
        /// </summary>
        public string GetAvailableBlockId()
        {
            string machine = GetShortMachineName();
            int i = 0;
            while (sequence.Blocks.Any(n => n.SerialHints != null && n.SerialHints.Id == machine + "." + i))
            {
                i++;
            }
            return machine + "." + i;
        }

        /// <summary>
        /// Same probing as GetAvailableBlockId, checked against the sequence's links.
        /// </summary>
        public string GetAvailableLinkId()
        {
            string machine = GetShortMachineName();
            int i = 0;
            while (sequence.Links.Any(l => l.SerialHints != null && l.SerialHints.Id == machine + "." + i))
            {
                i++;
            }
            return machine + "." + i;
        }

        /// <summary>
        /// Throws SequenceException on every call. As a result, GetAvailableBlockId,
        /// GetAvailableLinkId and the id helpers that fall back to them throw whenever a block or
        /// link lacks an id.
        /// </summary>
        private string GetShortMachineName()
        {
            throw new SequenceException("GetShortMachineName should not be called when not in EDITOR mode.");
        }
    }
}
