/*
 * Holds the options for a data aggregation job and reads and writes them as a node tree on top of
 * the base raw data file. The setters turn null arrays into empty ones and drop criteria that have
 * no definition. Serialize writes the boolean options only when they differ from their defaults.
 * BeginDeserialization resets every field to those same defaults before Deserialize is handed one
 * child node at a time, so an element missing from the file reads back as its default. Equals and
 * GetHashCode order the criteria lists by definition key and compare the path and predefined
 * attribute lists with set helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.Common.Comparer;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
    public sealed class DataAggregationSettings : DataAggregationRawDataFile
    {
        /// <summary>
        /// File extension that FileExtension reports for stored settings files.
        /// </summary>
        public static readonly string Extension = ".dssx";

        /// <summary>
        /// Backing fields start empty and are kept non-null by the setters and
        /// BeginDeserialization, so Serialize, Equals and GetHashCode can enumerate them without
        /// null checks.
        /// </summary>
        private PathInformation[] _SourcePartPaths = Array.Empty<PathInformation>();
        private AttributeConditionDescription[] _CharacteristicCriterias = Array.Empty<AttributeConditionDescription>();
        private AttributeConditionDescription[] _MeasurementCriterias = Array.Empty<AttributeConditionDescription>();
        private WriteAttributeAction[] _PredefinedAttributes = Array.Empty<WriteAttributeAction>();

        /// <summary>
        /// These are the same defaults that BeginDeserialization sets, and Serialize leaves out any
        /// boolean that still holds its default.
        /// </summary>
        public DataAggregationSettings()
        {
            FullCalendarWeeks = true;
            UseVersioning = true;
        }

        /// <summary>
        /// Both default to the current machine's settings and are always written by Serialize, the
        /// time zone by Id and the culture by Name.
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Local;
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        public override string FileExtension => Extension;

        public PathInformation[] SourcePartPaths
        {
            get => _SourcePartPaths;
            set => _SourcePartPaths = value ?? Array.Empty<PathInformation>();
        }

        public ushort? GroupByAttribute { get; set; }
        public ushort? AggregateByAttribute { get; set; }
        public bool FullCalendarWeeks { get; set; }

        public AttributeConditionDescription[] CharacteristicCriterias
        {
            get => _CharacteristicCriterias;
            set
            {
                if (value == null)
                    value = Array.Empty<AttributeConditionDescription>();
                // When the old and new arrays are both empty, nothing changes, so the setter
                // returns without replacing one empty array with another.
                if (value.Length == 0 && _CharacteristicCriterias.Length == 0)
                    return;

                // Entries without a Definition are dropped because Equals and GetHashCode order
                // criteria by Definition.Key.
                _CharacteristicCriterias = value.Where(desc => desc.Definition is not null).ToArray();
            }
        }

        public AttributeConditionDescription[] MeasurementCriterias
        {
            get => _MeasurementCriterias;
            set
            {
                if (value == null)
                    value = Array.Empty<AttributeConditionDescription>();
                if (value.Length == 0 && _MeasurementCriterias.Length == 0)
                    return;

                // Entries without a Definition are dropped for the same Definition.Key ordering as
                // the characteristic criteria.
                _MeasurementCriterias = value.Where(desc => desc.Definition is not null).ToArray();
            }
        }

        public bool UseVersioning { get; set; }
        public bool SkipEmptyWeeks { get; set; }

        public WriteAttributeAction[] PredefinedAttributes
        {
            get => _PredefinedAttributes;
            set => _PredefinedAttributes = value ?? Array.Empty<WriteAttributeAction>();
        }

        /// <summary>
        /// Parts are combined with XOR, and a null Name or null attribute number contributes 1; the
        /// criteria are ordered by Definition.Key before HashCodeFromList folds them.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name?.GetHashCode() ?? 1)
                ^ (GroupByAttribute?.GetHashCode() ?? 1)
                ^ (AggregateByAttribute?.GetHashCode() ?? 1)
                ^ UseVersioning.GetHashCode()
                ^ FullCalendarWeeks.GetHashCode()
                ^ TimeZone.GetHashCode()
                ^ Culture.GetHashCode()
                ^ SkipEmptyWeeks.GetHashCode()
                ^ HashCodeFromList(_CharacteristicCriterias.OrderBy(a => a.Definition.Key))
                ^ HashCodeFromList(_MeasurementCriterias.OrderBy(a => a.Definition.Key))
                ^ PredefinedAttributes.CalculateOrderIndependentEnumerableHashCode()
                ^ _SourcePartPaths.CalculateOrderIndependentEnumerableHashCode();
        }

        /// <summary>
        /// The cast turns any object that is not a DataAggregationSettings into null, and the typed
        /// overload then returns false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as DataAggregationSettings);

        public bool Equals(DataAggregationSettings other)
        {
            if (other is null)
                return false;

            // Time zones compare by Id rather than by instance, and each length check stops the
            // comparison early before both criteria lists are sorted.
            return string.Equals(Name, other.Name)
                   && Equals(other.GroupByAttribute, GroupByAttribute)
                   && Equals(other.AggregateByAttribute, AggregateByAttribute)
                   && Equals(other.UseVersioning, UseVersioning)
                   && Equals(other.FullCalendarWeeks, FullCalendarWeeks)
                   && Equals(other.TimeZone.Id, TimeZone.Id)
                   && Equals(other.Culture, Culture)
                   && Equals(other.SkipEmptyWeeks, SkipEmptyWeeks)
                   && _CharacteristicCriterias.Length == other._CharacteristicCriterias.Length
                   && _CharacteristicCriterias.OrderBy(a => a.Definition.Key).SequenceEqual(other._CharacteristicCriterias.OrderBy(a => a.Definition.Key))
                   && _MeasurementCriterias.Length == other._MeasurementCriterias.Length
                   && _MeasurementCriterias.OrderBy(a => a.Definition.Key).SequenceEqual(other._MeasurementCriterias.OrderBy(a => a.Definition.Key))
                   && PredefinedAttributes.SetEquals(other.PredefinedAttributes)
                   && _SourcePartPaths.SetEquals(other._SourcePartPaths);
        }

        /// <summary>
        /// XOR-folds the element hashes starting from 0, so an empty sequence gives 0 and two equal
        /// elements cancel out, for example hashes 5 and 5 give 0.
        /// </summary>
        private static int HashCodeFromList<T>(IEnumerable<T> enumeration) => enumeration.Aggregate(0, (hash, action) => hash ^ action.GetHashCode());

        public override void BeginDeserialization(Version version)
        {
            #region initialize fields to empty or default values

            // The base resets first, then every field here, so values from an earlier read of the
            // same instance cannot carry over into the next read.
            base.BeginDeserialization(version);
            FullCalendarWeeks = true;
            _SourcePartPaths = Array.Empty<PathInformation>();
            AggregateByAttribute = GroupByAttribute = null;
            _CharacteristicCriterias = Array.Empty<AttributeConditionDescription>();
            _MeasurementCriterias = Array.Empty<AttributeConditionDescription>();
            UseVersioning = true;
            SkipEmptyWeeks = false;
            _PredefinedAttributes = Array.Empty<WriteAttributeAction>();

            // These remain in effect when the file has no TimeZone or Culture element.
            TimeZone = TimeZoneInfo.Local;
            Culture = CultureInfo.CurrentCulture;

            #endregion
        }

        public override void Serialize(IWritableNode node)
        {
            base.Serialize(node);

            #region DataSeriesCustomizingSourcePartPaths Node

            // The whole SourcePartPaths element is left out when there are no paths, and reading
            // then keeps the empty array set by BeginDeserialization.
            if (SourcePartPaths.Length > 0)
            {
                node.PushNode("SourcePartPaths");
                foreach (var pathInformation in SourcePartPaths)
                {
                    node.PushNode("SourcePartPath");
                    // Each path element becomes a "node" child with its entity type as an
                    // attribute and its value as text, the layout that Deserialize reads back.
                    foreach (var pathElement in pathInformation)
                    {
                        node.PushNode("node");
                        node.WriteEnumAttribute("type", pathElement.Type);
                        node.WriteString(pathElement.Value);
                        node.PopNode(); // node
                    }

                    node.PopNode(); // SourcePartPath
                }

                node.PopNode(); // SourcePartPaths
            }

            #endregion DataSeriesCustomizingSourcePartPaths Node

            // When this element is not written, GroupByAttribute stays null after
            // BeginDeserialization on reading.
            if (GroupByAttribute != null)
                node.WriteIntegerElement("GroupByAttribute", GroupByAttribute.Value);

            if (AggregateByAttribute != null)
                node.WriteIntegerElement("AggregateByAttribute", AggregateByAttribute.Value);

            // The criteria containers are written even when empty, unlike the part paths and
            // predefined attributes.
            node.PushNode("CharacteristicCriterias");
            foreach (var characteristicCriteria in _CharacteristicCriterias)
            {
                node.PushNode("CharacteristicCriteria");
                characteristicCriteria.Serialize(node);
                node.PopNode();
            }
            node.PopNode();

            node.PushNode("MeasurementCriterias");
            foreach (var measurementCriteria in _MeasurementCriterias)
            {
                node.PushNode("MeasurementCriteria");
                measurementCriteria.Serialize(node);
                node.PopNode();
            }
            node.PopNode();

            // Only non-default booleans are written: FullCalendarWeeks and UseVersioning default
            // to true, SkipEmptyWeeks to false.
            if (!FullCalendarWeeks)
                node.WriteBooleanElement("FullCalendarWeeks", false);

            if (!UseVersioning)
                node.WriteBooleanElement("UseVersioning", false);

            if (SkipEmptyWeeks)
                node.WriteBooleanElement("SkipEmptyWeeks", true);

            if (PredefinedAttributes.Any())
            {
                node.PushNode("PredefinedAttributes");
                foreach (var predefinedAttribute in PredefinedAttributes)
                {
                    node.PushNode("WriteAction");
                    node.WriteResource(predefinedAttribute);
                    node.PopNode();
                }
                node.PopNode();
            }

            // Stored as identifiers, which Deserialize looks up again on the reading machine.
            node.WriteStringElement("TimeZone", TimeZone.Id);
            node.WriteStringElement("Culture", Culture.Name);
        }

        public override bool Deserialize(IReadableNode node)
        {
            // Elements that the base class recognizes are consumed there, and only the remaining
            // ones are matched here.
            if (base.Deserialize(node))
                return true;

            switch (node.Name)
            {
                case "SourcePartPaths":
                    var partPaths = new List<PathInformation>();
                    foreach (var pathNode in node.ReadNodes())
                    {
                        // Mirrors Serialize: each child of a path node yields one PathElement from
                        // its "type" attribute and its text content.
                        var pathInformation = pathNode.ReadNodes().Select(pathElementNode => new PathElement(pathElementNode.ReadEnumAttribute<InspectionPlanEntity>("type"), pathElementNode.ReadStringElement()));
                        partPaths.Add(new PathInformation(pathInformation));
                    }
                    // Assigned through the property setter.
                    SourcePartPaths = partPaths.ToArray();
                    return true;

                case "GroupByAttribute":
                    // The integer that is read is narrowed to ushort by the cast.
                    GroupByAttribute = (ushort)node.ReadIntegerElement();
                    return true;

                case "AggregateByAttribute":
                // SummarizeByAttribute is accepted as a second element name for the same value.
                case "SummarizeByAttribute":
                    AggregateByAttribute = (ushort)node.ReadIntegerElement();
                    return true;

                case "CharacteristicCriterias":
                    // Each criterion is deserialized and then passed through ConvertTo56 together
                    // with the version of its own node.
                    _CharacteristicCriterias = node.ReadNodes("CharacteristicCriteria").Select(c => (AttributeConditionDescription)ConditionDescription.ConvertTo56((ConditionDescription)AttributeConditionDescription.Deserialize(c), c.Version)).ToArray();
                    return true;

                case "MeasurementCriterias":
                    _MeasurementCriterias = node.ReadNodes("MeasurementCriteria").Select(c => (AttributeConditionDescription)ConditionDescription.ConvertTo56((ConditionDescription)AttributeConditionDescription.Deserialize(c), c.Version)).ToArray();
                    return true;

                case "FullCalendarWeeks":
                    FullCalendarWeeks = node.ReadBooleanElement();
                    return true;

                case "UseVersioning":
                    UseVersioning = node.ReadBooleanElement();
                    return true;

                case "SkipEmptyWeeks":
                    SkipEmptyWeeks = node.ReadBooleanElement();
                    return true;

                case "PredefinedAttributes":
                    PredefinedAttributes = node.ReadNodes("WriteAction").Select(actionNode => actionNode.ReadResource<WriteAttributeAction>()).ToArray();
                    return true;

                case "TimeZone":
                    // FindSystemTimeZoneById throws if the id is unknown on this machine, and
                    // GetCultureInfo does the same for an unknown culture name.
                    TimeZone = TimeZoneInfo.FindSystemTimeZoneById(node.ReadStringElement());
                    return true;

                case "Culture":
                    Culture = CultureInfo.GetCultureInfo(node.ReadStringElement());
                    return true;

                default:
                    // Returning false tells the caller that neither this class nor the base
                    // recognized the element.
                    return false;
            }
        }
    }
}
