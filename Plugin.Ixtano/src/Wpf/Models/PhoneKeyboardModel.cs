/*
 * Backs an on-screen keypad for entering a phone number of exactly nine digits, with a Can method
 * gating each button. Apply passes the result to the caller's callback, and GoToBack returns
 * control through the second callback.
 */
using Plugin.Ixtano.App.Wpf.Base;
using System;

namespace Plugin.Ixtano.App.Wpf.Models
{
    internal class PhoneKeyboardModel : BaseModel
    {
        /// <summary>
        /// Counts only the digits the user types; the prefix added in Apply is not included.
        /// </summary>
        private const int PhoneNumberMaxSize = 9;

        private readonly Action<string> _onApply;
        private readonly Action _onGoToBack;

        public string Title { get; }
        public string Description { get; }

        private string _phone = string.Empty;
        public string Phone
        {
            get => _phone;
            set
            {
                if (_phone != value)
                {
                    _phone = value;
                    OnPropertyChanged();
                }
            }
        }

        public PhoneKeyboardModel() {}

        public PhoneKeyboardModel(string title, string description, Action<string> onApply, Action onGoToBack)
        {
            Title = title;
            Description = description;
            _onApply = onApply;
            _onGoToBack = onGoToBack;
        }

        /// <summary>
        /// Appends the text of whatever command parameter arrives. CanAddNumber stops input at 9
        /// characters.
        /// </summary>
        public void AddNumber(object number)
        {
            Phone += number.ToString();
        }

        public bool CanAddNumber() => Phone.Length < PhoneNumberMaxSize;

        /// <summary>
        /// Removes the last character. It relies on CanDoBackspace, because Remove on an empty
        /// string would throw.
        /// </summary>
        public void DoBackspace()
        {
            Phone = Phone.Remove(Phone.Length - 1, 1);
        }

        public bool CanDoBackspace() => Phone.Length > 0;

        public void ClearNumber()
        {
            Phone = string.Empty;
        }

        public bool CanClear() => Phone.Length > 0;

        /// <summary>
        /// An empty entry is passed on as an empty string. Otherwise "998" is prefixed, so
        /// "901234567" becomes "998901234567".
        /// </summary>
        public void Apply()
        {
            if (Phone.Length == 0)
            {
                _onApply.Invoke(string.Empty);
                return;
            }

            _onApply.Invoke($"998{_phone}");
        }

        /// <summary>
        /// Apply is enabled only for an empty entry or a full nine digits; any length from 1 to 8
        /// keeps it disabled.
        /// </summary>
        public bool CanApply() => Phone.Length == PhoneNumberMaxSize || Phone.Length == 0;

        public void GoToBack()
        {
            _onGoToBack.Invoke();
        }
    }
}
