/*
 * Stores a map-location configuration as JSON on a SharePoint multi-line text field. The
 * configuration getter loads it lazily from a custom property or, failing that, from the internal
 * field attribute read through reflection. Each configuration change, and each SetConfiguration
 * call, puts the JSON into a per-thread named data slot. OnAdded and OnUpdated take the JSON out
 * of that slot, empty it, write it to the field attribute and call Update. _preventUpdate keeps
 * OnUpdated on the same instance from repeating that write and Update once it has run, or once
 * OnAdded has run.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Xml.XPath;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// Location on map custom field.
    /// </summary>
    public class LocationOnMapCustomField : SPFieldMultiLineText, ILocationOnMapCustomField
    {

        /// <summary>
        /// Subscribing reads LocationFieldConfiguration, so the configuration is already loaded, or
        /// created empty, when construction ends. This constructor leaves _typeName and
        /// _displayName null.
        /// </summary>
        public LocationOnMapCustomField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            _fields = fields;
            _fieldName = fieldName;
            LocationFieldConfiguration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// typeName and displayName are kept only so FieldRenderingControl can pass them to the web
        /// control.
        /// </summary>
        public LocationOnMapCustomField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            _fields = fields;
            _typeName = typeName;
            _displayName = displayName;
            LocationFieldConfiguration.PropertyChanged += Configuration_PropertyChanged;
        }

        /// <summary>
        /// Serializes the whole current configuration, not just the changed property, so OnAdded or
        /// OnUpdated on the same thread gets a complete copy.
        /// </summary>
        private void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetNamedThreadData("LocationFieldConfiguration", JsonSerializer.Serialize<LocationFieldConfiguration>(LocationFieldConfiguration)); 
        }

        private void SetNamedThreadData(string propertyName, object value)  
        {             
            // Named slots are per thread, and the slot is created on its first use by that name.
            Thread.SetData(Thread.GetNamedDataSlot(propertyName), value);
        }

        private object GetNamedThreadData(string propertyName)  
        {             
            return Thread.GetData(Thread.GetNamedDataSlot(propertyName));
        }

        private void ClearNamedThreadData(string propertyName)  
        {             
            Thread.FreeNamedDataSlot(propertyName);
        }
        
        public override void OnAdded(SPAddFieldOptions op)
        {
            // Set before Update so that OnUpdated on this instance skips its own write-and-Update
            // branch.
            _preventUpdate = true;
            LocationFieldConfiguration configuration;
            object config = GetNamedThreadData("LocationFieldConfiguration");
            // Emptying the slot right after reading it means the JSON is used once and is not
            // picked up by another field handled later on the same thread.
            SetNamedThreadData("LocationFieldConfiguration", null);
            if (config != null)
            {
                configuration = JsonSerializer.Deserialize<LocationFieldConfiguration>((string)config);
                // Round-trips the JSON; if deserializing gives null, the attribute is left as it
                // was.
                if (configuration != null) SetFieldAttribute("LocationFieldConfiguration", JsonSerializer.Serialize<LocationFieldConfiguration>(configuration));
            }
            this.Update();
        }

      
        public override void OnUpdated()
        {
            // The slot is read and emptied even when the branch below is skipped.
            object config = GetNamedThreadData("LocationFieldConfiguration");
            SetNamedThreadData("LocationFieldConfiguration", null);
            if (!_preventUpdate)
            {
                _preventUpdate = true;
                LocationFieldConfiguration configuration;
                if (config != null)
                {
                    configuration = JsonSerializer.Deserialize<LocationFieldConfiguration>((string)config);
                    if (configuration != null) SetFieldAttribute("LocationFieldConfiguration", JsonSerializer.Serialize<LocationFieldConfiguration>(configuration));
                }
                Update();
            }
        }


        private void SetFieldAttribute(string attribute, string value)
        {
            Type spFieldType = typeof(LocationOnMapCustomField);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Finds the non-public SetFieldAttributeValue by name, so the attribute is written
            // through the SharePoint field internals.
            MethodInfo method = spFieldType.GetMethod("SetFieldAttributeValue", flags);
            method.Invoke(this, new object[] { attribute, value });
        }

     

        public object GetFieldAttribute(string attribute)
        {
            // A custom property takes priority; the internal attribute is read only when that is
            // null, through the single-string overload of GetFieldAttributeValue.
            if (GetCustomProperty(attribute) != null)
            {
                return GetCustomProperty(attribute);
            }
            else
            {
                Type spFieldType = typeof(LocationOnMapCustomField);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                MethodInfo method = spFieldType.GetMethod("GetFieldAttributeValue", flags, null, new Type[] { typeof(string) }, null);
                return method.Invoke(this, new object[] { attribute });
            }
        }

        public LocationFieldConfiguration LocationFieldConfiguration
        {
            get
            {
                // Cached after the first read, so later changes to the attribute are not reflected
                // in the returned object.
                if (_locationFieldConfiguration == null)
                {
                    object config = GetFieldAttribute("LocationFieldConfiguration");
                    if (config == null)
                    {
                        _locationFieldConfiguration = new LocationFieldConfiguration();
                    }
                    else
                    {
                        _locationFieldConfiguration = JsonSerializer.Deserialize<LocationFieldConfiguration>((string)config);
                    }
                    
                }
                return _locationFieldConfiguration;
            }
            set
            {
                // The setter writes the slot and the attribute but does not replace the cached
                // object the getter returns.
                SetConfiguration(JsonSerializer.Serialize<LocationFieldConfiguration>(value));
            }
            
           
        }

        public void SetConfiguration(string configurationJson)
        {
            // Null or empty JSON is ignored; otherwise it goes both to the slot, for OnAdded or
            // OnUpdated, and straight into the attribute.
            if (!string.IsNullOrEmpty(configurationJson))
            {
                string s1 = configurationJson;
                SetNamedThreadData("LocationFieldConfiguration", s1);
                SetFieldAttribute("LocationFieldConfiguration", s1);
            }
           
        }

        /// <summary>
        /// Provides the field rendering control.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // ListFields gets the collection this field was created with.
                BaseFieldControl fieldControl = new LocationOnMapCustomFieldWebControl() { TypeName = _typeName, DisplayName = _displayName, ListFields = this._fields };
                fieldControl.FieldName = InternalName;
                return fieldControl;
            }
        }

        #region private properties
        private SPFieldCollection _fields;
        private string _fieldName;
        private string _typeName;
        private string _displayName;
        /// <summary>
        /// True once OnAdded or OnUpdated has called Update on this instance.
        /// </summary>
        private bool _preventUpdate;
        private LocationFieldConfiguration _locationFieldConfiguration;
        #endregion

        Guid ILocationOnMapCustomField.Id  
        {
            // Explicit implementation that exposes the base field Id through the interface.
            get { return base.Id; }
        }
    }
}
