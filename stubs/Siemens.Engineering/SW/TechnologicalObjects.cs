// Stand-in for the engineering host's technology objects of PLC software: the technology-object group, its
// technological instance DBs made from the system library (element + version) and their parameters.
// The stand-in's system library is the table below: which CPU racks host an element, its version per host
// version and its parameters with their defaults (the default's type is the parameter's type).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.TechnologicalObjects;

namespace Siemens.Engineering.SW
{
    public sealed partial class PlcSoftware
    {
        private TechnologicalInstanceDBGroup technologicalObjectGroup;

        public TechnologicalInstanceDBGroup TechnologicalObjectGroup => technologicalObjectGroup ?? (technologicalObjectGroup = Own(new TechnologicalInstanceDBGroup()));
    }
}

namespace Siemens.Engineering.SW.TechnologicalObjects
{
    /// <summary>
    /// Only the four elements listed in Elements can be created in this stub, each with a short
    /// fixed list of parameters and defaults, and any other element name makes Create throw. The
    /// real system library also offers further technology objects, such as TO_SynchronousAxis or
    /// TO_ExternalEncoder, and its technology objects carry many more parameters.
    /// </summary>
    internal static class SystemLibrary
    {
        /// <summary>Element | racks | version per host version | parameter=default;...</summary>
        private static readonly string[] Elements =
        {
            "TO_SpeedAxis|Central rack|V16=5.0,V17=6.0,V18=7.0,V19=8.0,V20=9.0|Actor.Type=2;Actor.DriveParameter.ReferenceSpeed=3000.0;Actor.DriveParameter.MaxSpeed=3300.0;DynamicDefaults.Acceleration=100.0;Simulation.Mode=false",
            "TO_PositioningAxis|Central rack|V16=5.0,V17=6.0,V18=7.0,V19=8.0,V20=9.0|Actor.Type=2;Units.LengthUnit=1013;PositionLimits_SW.Active=true;PositionLimits_SW.MinPosition=-100000.0;PositionLimits_SW.MaxPosition=100000.0",
            "PID_Compact|Central rack,Compact rack|V16=2.1,V17=2.2,V18=2.3,V19=2.3,V20=3.0|Config.InputUpperLimit=120.0;Config.InputLowerLimit=0.0;Retain.CtrlParams.Gain=1.0;Retain.CtrlParams.Ti=20.0;Mode=3",
            "PID_Temp|Central rack,Compact rack|V16=1.1,V17=1.1,V18=1.1,V19=1.2,V20=1.2|Config.Heat.Gain=1.0;Config.Cool.ActivateCooling=false;Retain.CtrlParams.Heat.Ti=30.0",
        };

        internal static string[] Find(string element) => Elements.Select(line => line.Split('|')).FirstOrDefault(fields => fields[0] == element);

        /// <summary>A default as its typed value: true/false, a number with a point, an integer, else text.</summary>
        internal static object Value(string text)
        {
            if (bool.TryParse(text, out var flag)) return flag;
            if (text.Contains(".") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return real;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ? (object)whole : text;
        }
    }

    [Serializable]
    public sealed partial class TechnologicalInstanceDBGroup : EngineeringObject
    {
        internal List<TechnologicalInstanceDB> objects = new List<TechnologicalInstanceDB>();

        public string Name => "Technology objects";

        public TechnologicalInstanceDBComposition TechnologicalObjects => new TechnologicalInstanceDBComposition(this, objects);
    }

    public sealed class TechnologicalInstanceDBComposition : Composition<TechnologicalInstanceDB>
    {
        internal TechnologicalInstanceDBComposition(EngineeringObject owner, List<TechnologicalInstanceDB> items) : base(owner, items)
        {
        }

        public TechnologicalInstanceDB Find(string name) => Items.FirstOrDefault(to => PlcSoftware.SameName(to.Name, name));

        /// <summary>A technology object of a system-library element at the library version this host offers; it is a DB numbered among the program's DBs.</summary>
        public TechnologicalInstanceDB Create(string name, string ofSystemLibElement, Version ofSystemLibVersion)
        {
            var software = Owner.OwningSoftware;
            var cpu = software.Device;
            var rack = cpu == null ? null : HardwareCatalog.Entry(cpu.TypeIdentifier).Field("family");
            var element = SystemLibrary.Find(ofSystemLibElement);
            if (element == null || !element[1].Split(',').Contains(rack)) throw new InvalidOperationException("The technology object type '" + ofSystemLibElement + "' cannot be created by Openness on '" + cpu?.Name + "' (" + rack + ").");
            var offered = element[2].Split(',').Select(pair => pair.Split('=')).FirstOrDefault(pair => pair[0] == StandInStore.Version)?[1];
            if (offered == null || Version.Parse(offered) != ofSystemLibVersion) throw new ArgumentException("The system library of " + StandInStore.Version + " has no version " + ofSystemLibVersion + " of '" + ofSystemLibElement + "'.");
            software.RefuseTakenBlockName(name);
            if (Find(name) != null) throw new InvalidOperationException("A technology object named '" + name + "' already exists.");
            var numbers = software.AllBlocks().Where(block => block.NumberKind == "DB").Select(block => block.Number).Concat(Items.Select(to => to.Number)).ToList();
            var number = 1;
            while (numbers.Contains(number)) number++;
            var created = new TechnologicalInstanceDB { Name = name, Number = number, OfSystemLibElement = ofSystemLibElement, OfSystemLibVersion = ofSystemLibVersion.ToString() };
            foreach (var parameter in element[3].Split(';').Select(pair => pair.Split('=')))
            {
                created.parameters.Add(created.Own(new TechnologicalParameter { Name = parameter[0], value = SystemLibrary.Value(parameter[1]) }));
            }
            created.Services.Add(new Compilation(created));
            return Add(created);
        }
    }

    [Serializable]
    public sealed partial class TechnologicalInstanceDB : EngineeringObject
    {
        internal List<TechnologicalParameter> parameters = new List<TechnologicalParameter>();

        public string Name { get; internal set; }

        public int Number { get; internal set; }

        public string OfSystemLibElement { get; internal set; }

        public string OfSystemLibVersion { get; internal set; }

        public TechnologicalParameterComposition Parameters => new TechnologicalParameterComposition(this, parameters);
    }

    public sealed class TechnologicalParameterComposition : Composition<TechnologicalParameter>
    {
        internal TechnologicalParameterComposition(EngineeringObject owner, List<TechnologicalParameter> items) : base(owner, items)
        {
        }

        public TechnologicalParameter Find(string name) => Items.FirstOrDefault(parameter => string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    [Serializable]
    public sealed partial class TechnologicalParameter : EngineeringObject
    {
        internal object value;

        public string Name { get; internal set; }

        /// <summary>A parameter keeps its type: a new value must be of the type of the current one.</summary>
        public object Value
        {
            get => value;
            set
            {
                if (value == null || value.GetType() != this.value.GetType()) throw new ArgumentException("The parameter '" + Name + "' takes a " + this.value.GetType().Name + " value, not " + (value == null ? "null" : "the " + value.GetType().Name + " '" + value + "'") + ".");
                this.value = value;
                Changed();
            }
        }
    }
}
