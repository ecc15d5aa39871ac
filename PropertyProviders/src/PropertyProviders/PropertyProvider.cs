using Ralmevik.Shared;
using Serilog;
using System;
using System.Linq;
using System.Reflection;

namespace PropertyProviders
{
    /// <summary>
    /// This abstract generic class defines properties and operations for an object
    /// that provides for a given set of properties (similar to a class).
    /// </summary>
    /// <typeparam name="T">Specifies the <see cref="PropertyGroup"/> type that this
    /// property provider provides.</typeparam>
    public abstract class PropertyProvider<T> : ISyncProvider where T : PropertyGroup
    {
        /// <summary>
        /// One logger per closed generic type, because static fields are not shared across
        /// different T.
        /// </summary>
        static ILogger Log = Serilog.Log.ForContext("SourceContext", GetFriendlyName(typeof(PropertyProvider<T>)));

        /// <summary>
        /// Turns a reflected generic name into readable form, e.g. PropertyProvider`1 with a Foo
        /// argument becomes "PropertyProvider&lt;Foo&gt;", recursing into nested generic arguments.
        /// </summary>
        private static string GetFriendlyName(Type type)
        {
            return !type.IsGenericType ? type.Name : string.Format(
                "{0}<{1}>",
                type.Name.Split('`')[0],
                String.Join(", ", type.GetGenericArguments().Select(x => GetFriendlyName(x)))
            );
        }

        /// <summary>
        /// The possible update sources for setting the properties of a <see cref="PropertyProvider{T}"/> object.
        /// </summary>
        public enum UpdateSource
        {
            /// <summary>
            /// As a result of set call by a local control
            /// </summary>
            Local,
            
            /// <summary>
            /// As a result of a remote handset update (e.g. changing themes on the phone in BT mode)
            /// </summary>
            Remote
        }

        /// <summary>
        /// The host on which this Property Provider provides the properties. This is typically 
        /// the user session object of a Cloak Wrapper client.
        /// </summary>
        protected ISyncHost Host;

        /// <summary>
        /// Reference to the PropertyGroup provided by this object.
        /// </summary>
        public abstract T Properties { get; }

        /// <summary>
        /// This will generates all sync events between the Provider{T} instance (this), and the
        /// host stored in <see cref="Host"/>.
        /// </summary>
        public abstract void SyncTask();

        /// <summary>
        /// This will reset the object to uninitialized state, clearing any object references and
        /// restoring to previously persisted state.
        /// </summary>
        public abstract void Reset();
        
        /// <summary>
        /// Construct a (uninitialized) provider object.
        /// </summary>
        /// <param name="Host"></param>
        protected PropertyProvider(ISyncHost Host)
        {
            // Kept for subclasses to raise sync events against; it is not checked for null here.
            this.Host = Host;
        }
        
        /// <summary>
        /// Returns an object with corresponding properties of type P.
        /// </summary>
        /// <typeparam name="P"></typeparam>
        /// <returns></returns>
        public virtual P GetPropertiesAs<P>() where P : class, new()
        {
            // Builds a fresh P from the current group; later edits to the result do not change
            // Properties.
            return ObjectPropertyMapper.ConvertFrom<P>(Properties);
        }

        /// <summary>
        /// Updates/sets the properties in this instance (of <typeparamref name="T"/>) from
        /// the object (a data transfer object or DTO) specified by <paramref name="TransferObject"/>.
        /// The transfer object cab be any type, as long as the publicly visible properties have the
        /// same names and types, and also being provided by a <see cref="PropertyGroup"/>.
        /// </summary>
        /// <typeparam name="P"></typeparam>
        /// <param name="TransferObject"></param>
        public virtual void UpdatePropertiesFrom<P>(P TransferObject, UpdateSource UpdateSource) where P : class
        {
            // The update source is accepted but not used in this base version; overrides may act
            // on it.
            Log.Debug("UpdateProperties - updating {Target} from {TransferObject}", Properties, TransferObject);
            // Values are copied into the existing group object, so anyone holding the group sees
            // the new values.
            ObjectPropertyMapper.MapValues(TransferObject, Properties);
        }
    }
}
