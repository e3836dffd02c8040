/*
 * Holds one trigger's settings: a name, a sequence number, a repeat type, a pause interval, an
 * expression, and the program and arguments to start on a true or a false outcome. Each of these
 * ten editable properties writes through the base class's SetProperty, passing its own name, and
 * carries attributes for the Xceed property grid. Two runtime-only properties, the last status and
 * the last activation time, bypass SetProperty and are left out of Polenter serialization.
 * GetClone copies only the configured values. EntityPropertiesToStringDictionary turns every
 * property that has a DisplayName into a label-to-text pair.
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Reflection;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    [Serializable]
    [DisplayName ("Trigger")]
    public class TriggerEntity : BindableEntityBase
    {
        /// <summary>
        /// The Range attribute on the TriggerSequenceNumber property documents 0 to 999999, but the
        /// setter stores any int unchanged; only code that reads the attribute checks the range.
        /// </summary>
        private int triggerSequenceNumber;

        private TriggerRepeatType triggerRepeatType;

        private int triggerPauseInterval;

        private string triggerExpression;

        private string triggerName;

        private string triggerActionFileName;

        private string triggerActionArguments;

        private string triggerReverseActionFileName;

        private string triggerReverseActionArguments;

        /// <summary>
        /// This runtime state is not copied by GetClone and is not serialized, so a cloned or
        /// reloaded trigger starts with false here.
        /// </summary>
        private bool lastTriggerStatus;

        /// <summary>
        /// Starts at DateTime.MinValue, so a fresh or cloned trigger carries no recorded activation
        /// time until something assigns one.
        /// </summary>
        private DateTime lastTriggerActivationUtcDateTime = DateTime.MinValue;

        /// <summary>
        /// Defaults to true, so a trigger built with the parameterless constructor has this option
        /// switched on until it is unticked.
        /// </summary>
        private bool alwaysTreatFirstEvaluationAsChange = true;

        /// <summary>
        /// Leaves all state to the field initializers: the repeat type and numbers take their
        /// defaults, the strings start null, the time starts at MinValue and the first-evaluation
        /// flag starts true.
        /// </summary>
        public TriggerEntity ()
        {
        }

        #region Properties

        /// <summary>
        /// PropertyOrder values 1, 5, 10, 11 and so on up to 40 set the grid order; the gaps leave
        /// room for new properties in between without renumbering.
        /// </summary>
        [Browsable (true)]
        [DisplayName ("Trigger Name")]
        [System.ComponentModel.Description ("A 'human friendly' name for the trigger.")]
        [PropertyOrder (1)]
        public string TriggerName
        {
            get
            {
                return this.triggerName;
            }
            set
            {
                this.SetProperty (ref this.triggerName, value, "TriggerName");
            }
        }

        [Browsable (true)]
        [DisplayName ("Sequence Number")]
        [System.ComponentModel.Description ("Defines the order in which triggers are processed (with the lowest number being processed first). If two triggers have the same trigger sequence number they will be executed in a random manner).")]
        [PropertyOrder (5)]
        [Range (0, 999999, ErrorMessage = "Trigger sequence number must be between {1} and {2}.")]
        public int TriggerSequenceNumber
        {
            get
            {
                return this.triggerSequenceNumber;
            }
            set
            {
                this.SetProperty (ref this.triggerSequenceNumber, value, "TriggerSequenceNumber");
            }
        }

        [Browsable (true)]
        [DisplayName ("Trigger Repeat Type")]
        [System.ComponentModel.Description ("Describes when a trigger should be actioned again after it has already been triggered once.")]
        [PropertyOrder (10)]
        public TriggerRepeatType TriggerRepeatType
        {
            get
            {
                return this.triggerRepeatType;
            }
            set
            {
                this.SetProperty (ref this.triggerRepeatType, value, "TriggerRepeatType");
            }
        }

        [Browsable (true)]
        [DisplayName ("Force change on first run")]
        [System.ComponentModel.Description ("Only applicable if 'Trigger Repeat Type' is set to 'Change'. If this box is ticked then the first time the trigger is evaluated it will trigger the actions even if there is NO chang in the outcome.")]
        [PropertyOrder (11)]
        public bool AlwaysTreatFirstEvaluationAsChange
        {
            get
            {
                return this.alwaysTreatFirstEvaluationAsChange;
            }
            set
            {
                this.SetProperty (ref this.alwaysTreatFirstEvaluationAsChange, value, "AlwaysTreatFirstEvaluationAsChange");
            }
        }

        /// <summary>
        /// The value is a count of seconds, and the 0 to 999999 Range is declarative only; a
        /// negative value assigned in code is stored as given.
        /// </summary>
        [Browsable (true)]
        [DisplayName ("Interval [s]")]
        [System.ComponentModel.Description ("The minimum number of seconds that have to pass until the trigger is activated again (measured from the last time the trigger was activated). This applies regardless of the selected 'Trigger Repeat Type'.")]
        [PropertyOrder (15)]
        [Range (0, 999999, ErrorMessage = "Trigger pause interval [s] must be between {1} and {2}.")]
        public int TriggerPauseInterval
        {
            get
            {
                return this.triggerPauseInterval;
            }
            set
            {
                this.SetProperty (ref this.triggerPauseInterval, value, "TriggerPauseInterval");
            }
        }

        [Browsable (true)]
        [DisplayName ("Trigger Expression")]
        [System.ComponentModel.Description ("The expression that must come 'true' for the trigger to activate. Please see user manual for instructions.")]
        [PropertyOrder (20)]
        public string TriggerExpression
        {
            get
            {
                return this.triggerExpression;
            }
            set
            {
                this.SetProperty (ref this.triggerExpression, value, "TriggerExpression");
            }
        }

        [Browsable (true)]
        [DisplayName ("'True' Action Filename")]
        [System.ComponentModel.Description ("The file/script/application to start when the trigger evaluates to 'True'.")]
        [PropertyOrder (25)]
        public string TriggerActionFileName
        {
            get
            {
                return this.triggerActionFileName;
            }
            set
            {
                this.SetProperty (ref this.triggerActionFileName, value, "TriggerActionFileName");
            }
        }

        [Browsable (true)]
        [DisplayName ("'True' Action Arguments")]
        [System.ComponentModel.Description ("Any startup arguments that should be passed to the trigger action script/application when the trigger evaluates to 'True'.")]
        [PropertyOrder (30)]
        public string TriggerActionArguments
        {
            get
            {
                return this.triggerActionArguments;
            }
            set
            {
                this.SetProperty (ref this.triggerActionArguments, value, "TriggerActionArguments");
            }
        }

        [Browsable (true)]
        [DisplayName ("'False' Action Filename")]
        [System.ComponentModel.Description ("The file/script/application to start when the trigger evaluates to 'False'.")]
        [PropertyOrder (35)]
        public string TriggerReverseActionFileName
        {
            get
            {
                return this.triggerReverseActionFileName;
            }
            set
            {
                this.SetProperty (ref this.triggerReverseActionFileName, value, "TriggerReverseActionFileName");
            }
        }

        [Browsable (true)]
        [DisplayName ("'False' Action Arguments")]
        [System.ComponentModel.Description ("Any startup arguments that should be passed to the trigger action script/application when the trigger evaluates to 'False'.")]
        [PropertyOrder (40)]
        public string TriggerReverseActionArguments
        {
            get
            {
                return this.triggerReverseActionArguments;
            }
            set
            {
                this.SetProperty (ref this.triggerReverseActionArguments, value, "TriggerReverseActionArguments");
            }
        }

        /// <summary>
        /// This property and the next are set directly rather than through SetProperty.
        /// Browsable(false) and EditorBrowsable(Never) hide them from the grid and from
        /// IntelliSense, and ExcludeFromSerialization keeps them out of saved files.
        /// </summary>
        [DisplayName ("Last Trigger Status")]
        [Polenter.Serialization.ExcludeFromSerialization]
        [Browsable (false)]
        [ReadOnly (true)]
        [EditorBrowsable (EditorBrowsableState.Never)]
        public bool LastTriggerStatus
        {
            get
            {
                return this.lastTriggerStatus;
            }
            set
            {
                this.lastTriggerStatus = value;
            }
        }

        [DisplayName ("Last Trigger UTC DateTime")]
        [Polenter.Serialization.ExcludeFromSerialization]
        [Browsable (false)]
        [ReadOnly (true)]
        [EditorBrowsable (EditorBrowsableState.Never)]
        public DateTime LastTriggerActivationUtcDateTime
        {
            get
            {
                return this.lastTriggerActivationUtcDateTime;
            }
            set
            {
                this.lastTriggerActivationUtcDateTime = value;
            }
        }

        #endregion Properties

        /// <summary>
        /// Assigns through the public setters, so SetProperty runs on the new instance for each of
        /// the ten configured values. LastTriggerStatus and LastTriggerActivationUtcDateTime are
        /// not copied, so the clone starts at false and DateTime.MinValue. The strings are
        /// references to the same immutable instances, so the two objects share no mutable state.
        /// </summary>
        public TriggerEntity GetClone ()
        {
            return new TriggerEntity
            {
                TriggerName = this.triggerName,
                TriggerSequenceNumber = this.triggerSequenceNumber,
                TriggerRepeatType = this.triggerRepeatType,
                TriggerPauseInterval = this.triggerPauseInterval,
                TriggerExpression = this.triggerExpression,
                TriggerActionFileName = this.triggerActionFileName,
                TriggerActionArguments = this.triggerActionArguments,
                TriggerReverseActionFileName = this.triggerReverseActionFileName,
                TriggerReverseActionArguments = this.triggerReverseActionArguments,
                AlwaysTreatFirstEvaluationAsChange = this.alwaysTreatFirstEvaluationAsChange
            };
        }

        /// <summary>
        /// Keys are DisplayName labels, not property names. For example, TriggerPauseInterval set
        /// to 30 gives the entry "Interval [s]" mapped to "30".
        /// </summary>
        public Dictionary<string, string> EntityPropertiesToStringDictionary ()
        {
            var outputDictionary = new Dictionary<string, string> ();
            // GetProperties returns public properties, including inherited ones, in the order
            // reflection supplies, so callers should not depend on the order of the dictionary
            // entries.
            foreach (PropertyInfo p in this.GetType ().GetProperties ())
            {
                // get the display name attribute of the current property...
                try
                {
                    // The class-level DisplayName "Trigger" is not involved, because only
                    // attributes on each property are read; the two hidden runtime properties also
                    // have DisplayName and are therefore included.
                    DisplayNameAttribute attribute = p.GetCustomAttributes (typeof (DisplayNameAttribute), true).Cast<DisplayNameAttribute> ().FirstOrDefault ();
                    // Properties without a DisplayName are skipped, so only labelled properties
                    // reach the output.
                    if (attribute == null)
                    {
                        continue;
                    }

                    // Convert.ToString on a null object gives an empty string, so an unset file
                    // name maps to "". If two properties share a label, Add throws, the empty
                    // catch swallows the exception, and the first entry stays. A property whose
                    // getter throws, such as an indexer read without an index, is also silently
                    // skipped.
                    outputDictionary.Add (attribute.DisplayName, Convert.ToString (p.GetValue (this)));
                }
                catch (Exception)
                {
                }
            }
            // Always returns a dictionary, possibly empty; it is never null, and no exception
            // thrown inside the loop reaches the caller.
            return outputDictionary;
        }
    }
}
