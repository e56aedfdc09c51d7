/*
 * Builds an XML document of nested lists: a scratch root holds commands, each command holds
 * groups, each group holds constructs, each construct holds slots, each slot holds shots, and each
 * shot holds metadata key/value items. The five-argument constructor creates a single command,
 * group and construct. AddSlot appends slots only to that first construct, numbering them from 0
 * and filling the first shot's metadata with a checksum and review values. The wrapper classes
 * give every list its own named element, while [XmlElement] on each list writes its items as
 * repeated child elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IBusinessLogic.Entities.Scratch
{
    [XmlRoot("scratch")]
    public class ScratchModel
    {
        /// <summary>
        /// Not serialized and not restored from loaded slots; it counts AddSlot calls on this
        /// instance only.
        /// </summary>
        private int m_SlotIndex;

        [XmlAttribute("log_file")]
        public string LogFile { get; set; }

        [XmlElement("commands")]
        public Commands Commands { get; set; }

        public ScratchModel()
        {
            Commands = new Commands();
        }

        /// <summary>
        /// Chaining to this() makes Commands exist before the first command is added.
        /// </summary>
        public ScratchModel(string logFile, string project, string id, string group, string timeline)
            :this()
        {
            LogFile = logFile;
            Commands.CommandList.Add(new Command
            {
                Project = project,
                Id = id,
            });

            Commands.CommandList[0].Groups.GroupList.Add(new Group
            {
                Name = group,
            });

            Commands.CommandList[0].Groups.GroupList[0].Constructs.ConstructList.Add(new Construct
            {
                Name = timeline,
            });
        }


        /// <summary>
        /// The checksum item comes first, keyed "Checksum_" plus hashType (for example, "MD5" gives
        /// "Checksum_MD5"). The review values follow in dictionary order, and a null dictionary
        /// adds nothing.
        /// </summary>
        public void AddSlot(string fileName, string name, string hashType, string hash, Dictionary<string, string> reviewValues)
        {
            var slot = new Slot()
            {
                Index = m_SlotIndex++,
            };

            slot.Shots.ShotList.Add(new Shot()
            { 
                FileName = fileName,
                Name = name,
            });

            // Checksum
            slot.Shots.ShotList[0].MetaData.AddDataItem("Checksum_" + hashType, hash);

            // Review Values
            if (reviewValues != null)
            {
                foreach (var keyValuePair in reviewValues)
                {
                    slot.Shots.ShotList[0].MetaData.AddDataItem(keyValuePair.Key, keyValuePair.Value);
                }
            }

            // Needs the first command, group and construct to exist; after only the parameterless
            // constructor, this throws ArgumentOutOfRangeException.
            Commands.CommandList[0].Groups.GroupList[0].Constructs.ConstructList[0].Slots.SlotList.Add(slot);
        }
    }

    public class Commands
    {
        [XmlElement("command")]
        public List<Command> CommandList { get; set; }

        public Commands()
        {
            CommandList = new List<Command>();
        }
    }

    public class Command
    {
        /// <summary>
        /// Fixed at "insert". The empty setter lets XmlSerializer write the attribute, which it
        /// skips for get-only properties, and discards whatever is read back.
        /// </summary>
        [XmlAttribute("action")]
        public string Action
        {
            get { return "insert"; }
            set { }
        }

        [XmlAttribute("project")]
        public string Project { get; set; }

        [XmlAttribute("command_id")]
        public string Id { get; set; }

        [XmlElement("groups")]
        public Groups Groups { get; set; }

        public Command()
        {
            Groups = new Groups();
        }
    }

    public class Groups
    {
        [XmlElement("group")]
        public List<Group> GroupList { get; set; }

        public Groups()
        {
            GroupList = new List<Group>();
        }
    }

    public class Group
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("constructs")]
        public Constructs Constructs { get; set; }

        public Group()
        {
            Constructs = new Constructs();
        }
    }

    public class Constructs
    {
        [XmlElement("construct")]
        public List<Construct> ConstructList { get; set; }

        public Constructs()
        {
            ConstructList = new List<Construct>();
        }
    }

    public class Construct
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("slots")]
        public Slots Slots { get; set; }

        public Construct()
        {
            Slots = new Slots();
        }
    }

    public class Slots
    {
        [XmlElement("slot")]
        public List<Slot> SlotList { get; set; }

        public Slots()
        {
            SlotList = new List<Slot>();
        }
    }

    public class Slot
    {
        [XmlAttribute("index")]
        public string SlotIndex { get; set; }
        [XmlElement("shots")]
        public Shots Shots { get; set; }

        /// <summary>
        /// Parses SlotIndex on every read, so a slot whose attribute is missing or not a number
        /// throws here.
        /// </summary>
        [XmlIgnore]
        public int Index
        {
            get { return int.Parse(SlotIndex); }
            set { SlotIndex = value.ToString(); }
        }

        public Slot()
        {
            Shots = new Shots();
        }
    }

    public class Shots
    {
        [XmlElement("shot")]
        public List<Shot> ShotList { get; set; }

        public Shots()
        {
            ShotList = new List<Shot>();
        }
    }

    public class Shot
    {
        /// <summary>
        /// Always "0", and kept serializable the same way as Command.Action.
        /// </summary>
        [XmlAttribute("layer")]
        public string Layer
        {
            get { return "0"; }
            set { }
        }

        [XmlElement("file")]
        public string FileName { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("metadata")]
        public MetaData MetaData { get; set; }

        public Shot()
        {
            MetaData = new MetaData();
        }
    }

    public class MetaData
    {
        [XmlElement("dataitem")]
        public List<DataItem> DataItemList { get; set; }

        public MetaData()
        {
            DataItemList = new List<DataItem>();
        }

        /// <summary>
        /// Appends without checking for an existing key, so duplicate keys produce repeated items.
        /// </summary>
        public void AddDataItem(string key, string value)
        {
            DataItemList.Add(new DataItem() { Key = key, Value = value});
        }
    }

    public class DataItem
    {
        [XmlElement("key")]
        public string Key { get; set; }

        [XmlElement("value")]
        public string Value { get; set; }
    }
}
