/*
 * Copies values between two objects by reflection, pairing public fields or properties marked with
 * PropertyMappingAttribute whose Name values match. MapValues collects the marked source members,
 * then finds the single matching source for each marked target member and hands the pair to
 * TransferValue. TransferValue reads the source value, optionally walks a dotted path into it,
 * converts it with a TypeConverter declared on the target member when the types differ, and writes
 * it. ConvertFrom builds a fresh target and runs MapValues on it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using Serilog;

namespace Ralmevik.Shared
{
    public static class ObjectPropertyMapper
    {
        // Copies properties from SourceObject to TargetObject that are tagged with the PropertyMapping attribute.
        // The tags on these properties link a property on the source object to the property on the target object.
        // The PropertyMapping attribute Name may be any unique string. It is used to link TargetObject properties with matching .Name SourceObject member values.

        static ILogger Log = Serilog.Log.ForContext(typeof(ObjectPropertyMapper));
        /// <summary>
        /// One member paired with one of its attributes; a member carrying several attributes
        /// yields one entry per attribute.
        /// </summary>
        class MappedMember
        {
            public MemberInfo Member;
            public PropertyMappingAttribute Mapping;
        }

        public static void MapValues(object SourceObject, object TargetObject)
        {
            // This query is deferred, so it is re-run by reflection for every marked target
            // member.
            var SourceMappedMembers = SourceObject.GetType().GetMembers()
                .Where(Member => Member.IsDefined(typeof(PropertyMappingAttribute)))
                .SelectMany(Member => Member.GetCustomAttributes<PropertyMappingAttribute>(), (Member, Mapping) => new MappedMember { Member = Member, Mapping = Mapping })
                ;

            foreach (var MappedTargetMember in TargetObject.GetType().GetMembers()
                    .Where(Member => Member.IsDefined(typeof(PropertyMappingAttribute))))
            {
                // SingleOrDefault throws if more than one pairing matches, for example when two
                // source members, or two attributes on this target, share the same Name.
                var TargetSourceLink = MappedTargetMember.GetCustomAttributes<PropertyMappingAttribute>()
                    .SelectMany(TargetMapping => SourceMappedMembers, (TargetMapping, SourceMapping) => new { TargetMapping, SourceMapping })
                    .Where(z => z.TargetMapping.Name == z.SourceMapping.Mapping.Name)
                    .Select(z => new { Target = new MappedMember { Member = MappedTargetMember, Mapping = z.TargetMapping }, Source = z.SourceMapping })
                    .SingleOrDefault();
                if (TargetSourceLink != null)
                {
                    TransferValue(SourceObject, TargetSourceLink.Source, TargetObject, TargetSourceLink.Target);
                }
                else
                {
                    // An unmatched target member keeps whatever value it already had.
                    Log.Debug("TargetObject {TargetType}.{Member} has no Source mapping", TargetObject, MappedTargetMember.Name);
                }
            }
        }
                
        public static T ConvertFrom<T>(object SourceObject) where T : class, new()
        {
            Log.Debug("ConvertFrom - creating {TargetObject} from {SourceObject}", typeof(T), SourceObject);
            // The new() constraint lets the target be built with its parameterless constructor
            // before mapping.
            T Result = new T();
            MapValues(SourceObject, Result);
            return Result;
        }

        static void TransferValue(object SourceObject, MappedMember SourceMember, object TargetObject, MappedMember TargetMember)
        {
            var SourceValue = GetValue(SourceObject, SourceMember.Member);

            // Target Mapping takes priority over Source Mapping for member level disposition
            var MappedPath = TargetMember.Mapping.MappedPath ?? SourceMember.Mapping.Path;
            if (!String.IsNullOrEmpty(MappedPath))
            {
                foreach (var SubPath in MappedPath.Split('.'))
                {
                    // Single throws when no member or more than one member has that name, and a
                    // null intermediate value throws at GetType.
                    SourceValue = GetValue(SourceValue, SourceValue.GetType().GetMember(SubPath).Single());
                }
            }

            // A null value skips conversion and is written directly. Types must match exactly, so
            // a subtype of the target type still goes through conversion.
            if (SourceValue != null && GetType(TargetObject, TargetMember.Member) != SourceValue.GetType())
            {
                object ConvertedValue = null;
                // Converter attributes are tried in the order reflection returns them, and the
                // first converter that accepts the source type wins. Type.GetType needs a
                // resolvable, usually assembly-qualified, converter name.
                foreach (TypeConverterAttribute Converter in Attribute.GetCustomAttributes(TargetMember.Member, typeof(TypeConverterAttribute)))
                {
                    var TypeConverter = (TypeConverter)Activator.CreateInstance(Type.GetType(Converter.ConverterTypeName));
                    if (TypeConverter != null && TypeConverter.CanConvertFrom(SourceValue.GetType()))
                    {
                        ConvertedValue = TypeConverter.ConvertFrom(SourceValue);
                        break;
                    }
                }
                // A converter that returns null is treated the same as having no usable converter,
                // so the cast exception is thrown.
                if (ConvertedValue != null)
                {
                    SourceValue = ConvertedValue;
                }
                else
                {
                    throw new InvalidCastException("TargetObject member: " + TargetMember.Member.Name + " has no type conversion from SourceObject member: " + SourceMember.Member.Name);
                }
            }

            SetValue(TargetObject, TargetMember.Member, SourceValue);
        }

        /// <summary>
        /// Returns the declared field or property type; any other member kind throws.
        /// </summary>
        static Type GetType(object Source, MemberInfo Member)
        {
            if (Member.MemberType == MemberTypes.Field)
            {
                return ((FieldInfo)Member).FieldType;
            }
            else if (Member.MemberType == MemberTypes.Property)
            {
                return ((PropertyInfo)Member).PropertyType;
            }
            throw new InvalidOperationException(Member.Name + " is not a field or property");
        }

        /// <summary>
        /// Shared by the initial read and by each path step, so a path segment naming a method
        /// throws here.
        /// </summary>
        static object GetValue(object Source, MemberInfo Member)
        {
            if (Member.MemberType == MemberTypes.Field)
            {
                return ((FieldInfo)Member).GetValue(Source);
            }
            else if (Member.MemberType == MemberTypes.Property)
            {
                return ((PropertyInfo)Member).GetValue(Source);
            }
            throw new InvalidOperationException(string.Format("{0} is not a field or property on {1}", Member.Name, Source.GetType()));
        }

        static void SetValue(object Target, MemberInfo Member, object Value)
        {
            if (Member.MemberType == MemberTypes.Field)
            {
                ((FieldInfo)Member).SetValue(Target, Value);
            }
            else if (Member.MemberType == MemberTypes.Property)
            {
                ((PropertyInfo)Member).SetValue(Target, Value);
            }
            else
            {
                throw new InvalidOperationException(string.Format("{0} is not a field or property on {1}", Member.Name, Target.GetType()));
            }
        }
    }

    /// <summary>
    /// AllowMultiple lets one member take part in several named mappings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyMappingAttribute : Attribute
    {
        /// <summary>
        /// Path applies when the attribute is on the source member, and MappedPath applies when it
        /// is on the target member; in both cases it is walked from the source value.
        /// </summary>
        public PropertyMappingAttribute(string Name, string Path = null, string MappedPath = null)
        {
            this.Name = Name;
            this.Path = Path;
            this.MappedPath = MappedPath;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string MappedPath { get; set; }
    }
}
