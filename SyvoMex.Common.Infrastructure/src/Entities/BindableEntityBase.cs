/*
 * Base of the settings entities: property change notification (SetProperty) and the validation
 * errors of a property, taken from its data-annotation attributes (Range, Required, ...), which
 * SettingsService reads through GetErrors before it saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using Polenter.Serialization;

namespace SyvoMex.Common.Infrastructure.Entities
{
    /// <summary>
    /// Serializable, with the events marked NonSerialized, so handlers subscribed to an entity are
    /// not written along with it.
    /// </summary>
    [Serializable]
    public abstract class BindableEntityBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [field: NonSerialized]
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Runs GetErrors by reflection on every public property without index parameters each time
        /// it is read. It is true as soon as one property has a message, and it is kept out of the
        /// grid and out of serialization.
        /// </summary>
        [Browsable(false)]
        [ExcludeFromSerialization]
        public bool HasErrors => GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Any(p => GetErrors(p.Name).Cast<object>().Any());

        public IEnumerable GetErrors(string propertyName)
        {
            // Returns an empty new list for an empty name, or for an unknown, write-only or
            // indexed property, or one without a ValidationAttribute, so callers can always
            // enumerate the result.
            var errors = new List<string>();
            if (string.IsNullOrEmpty(propertyName))
                return errors;

            var property = GetType().GetProperty(propertyName);
            if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0)
                return errors;

            var validationAttributes = property.GetCustomAttributes(typeof(ValidationAttribute), true).Cast<ValidationAttribute>().ToList();
            if (validationAttributes.Count == 0)
                return errors;

            var value = property.GetValue(this);
            var validationContext = new ValidationContext(this) { MemberName = propertyName, DisplayName = propertyName };
            foreach (var validationAttribute in validationAttributes)
            {
                var result = validationAttribute.GetValidationResult(value, validationContext);
                // GetValidationResult yields ValidationResult.Success for a valid value, so only
                // failing attributes add their formatted message; with Range(5, 1800), 3 gives
                // 'Value must be between 5 and 1800.'.
                if (result != ValidationResult.Success)
                    errors.Add(result.ErrorMessage);
            }

            return errors;
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // An equal value leaves storage untouched and raises no event; the bool lets callers
            // react only to real changes.
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Every change notice also raises ErrorsChanged for the same name, so a bound view asks
        /// GetErrors again after each set.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
