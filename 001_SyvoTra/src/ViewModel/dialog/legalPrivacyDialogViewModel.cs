/*
 * Supplies fixed legal-page text for binding: a title, a subtitle and the licence agreement in the
 * current thread's culture. All three are read from resources once, in the constructor, and never
 * change afterwards, so no change notification is raised for them.
 */
using System;
using System.Threading;
using System.ComponentModel;
using SyvoTra.Properties;

namespace SyvoTra.ViewModel.dialog
{
    public class legalPrivacyDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The agreement follows the culture in effect when the view model is built; a later
        /// culture change is not picked up.
        /// </summary>
        public legalPrivacyDialogViewModel()
        {
            _ttlLP = initTtlLP();
            _subTtlLP = initSubTtlLP();
            _contentLP = initContentLP();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public string TtlLP { get { return _ttlLP; } }
        public string SubTtlLP { get { return _subTtlLP; } }
        public string ContentLP { get { return _contentLP; } }

        private String _ttlLP = String.Empty;
        private String _subTtlLP = String.Empty;
        private String _contentLP = String.Empty;

        private String initTtlLP()
        {
            return Resources.more_legal;
        }
        private String initSubTtlLP()
        {
            return Resources.login_agreement;
        }
        /// <summary>
        /// The culture name must match exactly, so only neutral names and the two Chinese regional
        /// names hit a case. For example, "de-DE" or "pt-BR" fall to the default and get the
        /// English text.
        /// </summary>
        private String initContentLP()
        {
            switch (Thread.CurrentThread.CurrentCulture.Name)
            {
                case "de":
					return Resources.eula_de;
                case "en":
					return Resources.eula_en;
                case "es":
					return Resources.eula_es;
                case "fr":
					return Resources.eula_fr;
                case "hu":
					return Resources.eula_hu;
                case "it":
					return Resources.eula_it;
                case "ja":
					return Resources.eula_ja;
                case "ko":
					return Resources.eula_ko;
                case "pl":
					return Resources.eula_pl;
                case "pt":
					return Resources.eula_pt;
                case "ru":
					return Resources.eula_ru;
                case "zh-CN":
					return Resources.eula_zh_cn;
                case "zh-TW":
					return Resources.eula_zh_tw;
                default:
					return Resources.eula_en;
            }

        }
    }

}
