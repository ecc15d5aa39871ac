/*
 * Tests PropertyGroup and PropertyProvider over a real ApplicationSettingsBase. Values copied in
 * from a plain object by their PropertyMapping names must reach the saved user settings and come
 * back out as another object. Setters must raise change events only when a value really changes.
 * Group maps two properties to the settings Name and Items, Provider only wraps a Group, and Dto
 * carries the same two mapped fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using PropertyProviders;
using Ralmevik.Shared;
using Xunit;

namespace Tests
{
    public class PropertyProvidersTests
    {
        public class TestSettings : ApplicationSettingsBase
        {
            [UserScopedSetting] public string Name { get => (string)this["Name"]; set => this["Name"] = value; }
            [UserScopedSetting] public StringCollection Items { get => (StringCollection)this["Items"]; set => this["Items"] = value; }
        }
        class Group : PropertyGroup
        {
            public Group(IPropertyPersistenceProvider Provider) : base(Provider) { }
            public override void Reset() { }
            [PropertyMapping("Name")] public string Name { get => GetProperty<string>(); set => SetProperty(value); }
            [PropertyMapping("Items")] public StringCollection Items { get => GetProperty<StringCollection>(); set => SetProperty(value); }
        }
        class Provider : PropertyProvider<Group>
        {
            public Provider(Group Properties) : base(null) { this.Properties = Properties; }
            public override Group Properties { get; }
            public override void SyncTask() { }
            public override void Reset() { }
        }
        public class Dto
        {
            [PropertyMapping("Name")] public string Name;
            [PropertyMapping("Items")] public StringCollection Items;
        }
        static StringCollection List(params string[] Items) { var L = new StringCollection(); L.AddRange(Items); return L; }

        [Fact]
        public void ProviderUpdatesGroupThroughAppSettingsAndBack()
        {
            // A fresh Guid as the name, so settings saved by an earlier run cannot make the check
            // pass.
            var Name = Guid.NewGuid().ToString();
            var P = new Provider(new Group(new AppSettingPropertyPersistenceProvider(new TestSettings())));
            P.UpdatePropertiesFrom(new Dto { Name = Name, Items = List("a", Name) }, PropertyProvider<Group>.UpdateSource.Remote);
            // A second TestSettings instance loads the stored user settings, so equal values show
            // the group saved them and did not only hold them.
            var Saved = new TestSettings();
            Assert.Equal(Name, Saved.Name);
            Assert.Equal(new[] { "a", Name }, Saved.Items.Cast<string>());
            var Back = P.GetPropertiesAs<Dto>();
            Assert.Equal(Name, Back.Name);
            Assert.Equal(new[] { "a", Name }, Back.Items.Cast<string>());
        }

        [Fact]
        public void SetPropertyRaisesChangingThenChangedOnlyOnRealChange()
        {
            var Group = new Group(new AppSettingPropertyPersistenceProvider(new TestSettings()));
            Group.Name = "old";
            Group.Items = List("a", "b");
            var Events = new List<string>();
            Group.PropertyChanging += (s, e) =>
            {
                var Ex = (PropertyGroup.PropertyChangingEventExArgs)e;
                Events.Add($"changing {e.PropertyName} {Ex.PreviousValue as string}>{Ex.NewValue as string} now {Group.Name}");
            };
            Group.PropertyChanged += (s, e) => Events.Add($"changed {e.PropertyName} now {Group.Name}");
            // Setting the same name, or the same items in another order, counts as no change and
            // raises nothing.
            Group.Name = "old";
            Group.Items = List("b", "a");
            Assert.Empty(Events);
            Group.Name = "new";
            Group.Items = List("a", "c");
            Group.Items = null;
            // Changing fires while the old value is still in place ("now old") and Changed fires
            // after it is set. PreviousValue and NewValue of a collection are not strings, so the
            // Items entries show nothing around ">". Setting Items to null counts as a change too.
            Assert.Equal(new[] { "changing Name old>new now old", "changed Name now new", "changing Items > now new", "changed Items now new", "changing Items > now new", "changed Items now new" }, Events);
        }
    }
}
