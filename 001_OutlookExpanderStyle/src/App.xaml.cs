/*
 * Starts the WPF application: on startup it takes a named mutex to learn whether this is the first
 * running instance, fills the list of offered cultures and sets CurrentLanguage from the system UI
 * culture. Setting CurrentLanguage swaps the merged string resource dictionary for the chosen
 * language and raises LanguageChanged with the culture resolved from Languages. Only the first
 * instance hooks the dispatcher and app-domain unhandled-exception events. Both handlers route
 * into Backtrace, which writes the report text to a timestamped file.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace OutlookExpanderStyle
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application 
    {
        /// <summary>
        /// Kept in a field for the lifetime of the App; App_Startup creates it and requests initial
        /// ownership.
        /// </summary>
        private Mutex m;
        /// <summary>
        /// True only when App_Startup's mutex call created the named mutex, meaning no other
        /// instance held it; it decides whether the crash handlers are registered.
        /// </summary>
        public static bool bOnlyOneInstance;
        /// <summary>
        /// Cultures the UI offers. The CurrentLanguage setter replaces most incoming cultures with
        /// the matching instance from this list, so a control bound to both can match the selection
        /// by reference.
        /// </summary>
        public ObservableCollection<System.Globalization.CultureInfo> Languages { get; protected set; }

        private CultureInfo current_lang_;
        public CultureInfo CurrentLanguage
        {
            get
            {
                return current_lang_;
            }
            // Chooses by the first two letters of the culture name. For example, fr-CA gives
            // prefix fr, merges StringResources_fr-FR.xaml and stores the fr-FR instance from
            // Languages. en and any unlisted prefix merge nothing and fall back to en-US. The
            // previously merged dictionary is removed first, so at most one language dictionary
            // from this setter is merged at a time.
            set
            {
                current_lang_ = value;
                if(this.current_lang_resource != null)
                {
                    Resources.MergedDictionaries.Remove(this.current_lang_resource);
                    this.current_lang_resource = null;
                }
                switch (current_lang_.ToString().Substring(0,2))
                    {
                    case "zh":
                        // Chinese is split by full name: the traditional variants map to zh-TW and
                        // the simplified ones to zh-CN. Any other zh name matches no case, so no
                        // dictionary is merged (the old one is already removed) and current_lang_
                        // keeps the culture that was assigned.
                        switch(current_lang_.ToString())
                        {
                            case "zh-TW":
                            case "zh-HK":
                            case "zh-MO":
                            case "zh-CHT":
                                current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_zh-TW.xaml", UriKind.RelativeOrAbsolute) };
                                Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                                current_lang_ = FindLanguage("zh-TW");
                                break;

                            case "zh-CN":
                            case "zh-SG":
                            case "zh-CHS":
                                current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_zh-CN.xaml", UriKind.RelativeOrAbsolute) };
                                Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                                current_lang_ = FindLanguage("zh-CN");
                                break;
                        }

                        break;

                    case "ja":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_ja-JP.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("ja-JP");
                        break;

                    case "fr":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_fr-FR.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("fr-FR");
                        break;

                    case "de":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_de-DE.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("de-DE");
                        break;

                    case "it":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_it-IT.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("it-IT");
                        break;

                    case "pt":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_pt-PT.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("pt-PT");
                        break;

                    case "es":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_es-ES.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("es-ES");
                        break;

                    case "nl":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_nl-NL.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("nl-NL");
                        break;

                    case "ko":
                        current_lang_resource = new ResourceDictionary() { Source = new Uri("Resources\\StringResources_ko-KR.xaml", UriKind.RelativeOrAbsolute) };
                        Application.Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("ko-KR");
                        break;

                    case "en":
                    default:
                        current_lang_ = FindLanguage("en-US");
                        break;
                }

                // Raised on every assignment, even when the value is unchanged, and it carries the
                // resolved culture rather than the one assigned.
                OnLanguageChanged(new DynamicLanguageEventArgs() { Language = current_lang_ });
            }
        }

        /// <summary>
        /// Tracks the one dictionary this setter merged, so the next assignment can remove exactly
        /// that one; it is null when the last choice merged none.
        /// </summary>
        private ResourceDictionary current_lang_resource;

        /// <summary>
        /// Linear search by culture name, for example "zh-TW"; it returns null when the name is not
        /// in Languages.
        /// </summary>
        private CultureInfo FindLanguage(string lang)
        {
            foreach(CultureInfo ci in this.Languages)
            {
                if(ci.ToString() == lang)
                {
                    return ci;
                }
            }
            return null;
        }

        public event EventHandler<DynamicLanguageEventArgs> LanguageChanged;
        /// <summary>
        /// Public, so callers outside the setter can also raise LanguageChanged.
        /// </summary>
        public void OnLanguageChanged(DynamicLanguageEventArgs e)
        {
            LanguageChanged?.Invoke(this, e);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            current_lang_resource = null;

            Console.WriteLine("[Debug] App_Startup");
            App.bOnlyOneInstance = false;
            // initiallyOwned true requests ownership. The out argument is true only if this call
            // created the mutex, so a second copy of the program sees false.
            m = new Mutex(true, "MelvebexWorks", out App.bOnlyOneInstance);

            // Must be filled before the CurrentLanguage assignment below, which looks its result up
            // in this list.
            Languages = new ObservableCollection<CultureInfo>();
            Languages.Add(new CultureInfo("en-US"));
            Languages.Add(new CultureInfo("zh-TW"));
            Languages.Add(new CultureInfo("ja-JP"));
            Languages.Add(new CultureInfo("fr-FR"));
            Languages.Add(new CultureInfo("de-DE"));
            Languages.Add(new CultureInfo("it-IT"));
            Languages.Add(new CultureInfo("pt-PT"));
            Languages.Add(new CultureInfo("es-ES"));
            Languages.Add(new CultureInfo("nl-NL"));
            Languages.Add(new CultureInfo("zh-CN"));
            Languages.Add(new CultureInfo("ko-KR"));

            // Resolves the system UI culture through the setter, which merges its resource
            // dictionary and raises LanguageChanged.
            CurrentLanguage = System.Globalization.CultureInfo.CurrentUICulture;

            // Later instances skip these handlers, so their unhandled exceptions leave no report
            // file.
            if (App.bOnlyOneInstance == true)
            {
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;
            }
        }

        void AppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object and need not be an Exception, so a payload that is
            // not an Exception is logged through its ToString.
            var ex = e.ExceptionObject as Exception;

            if (ex == null)
            {
                Backtrace("AppDomain", e.ExceptionObject.ToString());
            }
            else
            {
                Backtrace("AppDomain", ex);
            }
        }

        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left false, so WPF still treats the exception as unhandled after the
            // report is written.
            Backtrace("Dispatcher", e.Exception);
        }

        private void Backtrace(string source, Exception e)
        {
            // Exception.ToString includes the type, message, stack trace and inner exceptions.
            Backtrace(source, e.ToString());
        }

        private void Backtrace(string source, string msg)
        {
            // Reports go under the executable's folder rather than the working directory; this
            // uses the Windows Forms Application class.
            var execPath = System.Windows.Forms.Application.StartupPath;

            var logFolder = Path.Combine(execPath, "ErrorReport");
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(logFolder);

            // The name is the source plus local time to the second, for example
            // Dispatcher-yyyy-MM-dd_HH-mm-ss.txt. Two reports from the same source in the same
            // second share a file, and append false makes the later one overwrite it.
            var errorFile = string.Format("{0}-{1:yyyy-MM-dd_HH-mm-ss}.txt", source, DateTime.Now);
            errorFile = Path.Combine(logFolder, errorFile);

            using (var writer = new StreamWriter(errorFile, false))
            {
                writer.Write(msg);
            }
        }
    }
}
