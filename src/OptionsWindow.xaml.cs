/*
 * Edits the game's client settings stored under RegPath in the current user's registry.
 * LoadSettings copies registry values into the controls when the window opens, mapping and
 * clamping them to what the controls allow. btnSave_Click writes the controls back as DWORD and
 * string values and closes with DialogResult true. Closing through btnClose leaves the registry
 * untouched.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace ElveRo
{
    public partial class OptionsWindow : Window
    {
        private const string RegPath = @"Software\Webzen\Mu\Config";

        public OptionsWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        private void LoadSettings()
        {
            try
            {
                // If the key does not exist, the controls keep their XAML defaults. The empty
                // catch swallows any read or conversion error and keeps whatever was applied
                // before it.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key != null)
                    {
                        // Resolution (index 0 to 2)
                        int res = Convert.ToInt32(key.GetValue("Resolution", 1));
                        // Stored values 1 to 3 map to combo indexes 0 to 2, so 2 selects index 1;
                        // any other value selects the first entry.
                        if (res >= 1 && res <= 3) comboResolution.SelectedIndex = res - 1;
                        else comboResolution.SelectedIndex = 0;

                        checkWindowMode.IsChecked = Convert.ToInt32(key.GetValue("WindowMode", 0)) == 1;
                        // Sound and music count as on for any value of 1 or more, while window
                        // mode needs exactly 1.
                        checkSound.IsChecked = Convert.ToInt32(key.GetValue("SoundOnOFF", 1)) >= 1;
                        checkMusic.IsChecked = Convert.ToInt32(key.GetValue("MusicOnOFF", 1)) >= 1;
                        
                        int vol = Convert.ToInt32(key.GetValue("VolumeLevel", 5));
                        // Clamped to 0 through 9, so 12 becomes 9 and -3 becomes 0.
                        if (vol > 9) vol = 9;
                        if (vol < 0) vol = 0;
                        sliderSound.Value = vol;

                        // Unrecognized language codes fall back to the first entry, the same as
                        // "Eng".
                        string lang = key.GetValue("LangSelection", "Eng").ToString();
                        if (lang == "Eng") comboLanguage.SelectedIndex = 0;
                        else if (lang == "Por") comboLanguage.SelectedIndex = 1;
                        else if (lang == "Spn") comboLanguage.SelectedIndex = 2;
                        else comboLanguage.SelectedIndex = 0;
                    }
                }
            }
            catch { }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the key or creates it when missing, so saving also works when
                // no settings exist yet.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key != null)
                    {
                        // Resolution
                        if (comboResolution.SelectedItem is ComboBoxItem resItem)
                        {
                            // The stored number comes from the selected item's Tag, not its index,
                            // so the XAML tags define the values written. A Tag that is not an
                            // integer throws, and the catch below reports it.
                            int resVal = int.Parse(resItem.Tag.ToString());
                            key.SetValue("Resolution", resVal, RegistryValueKind.DWord);
                        }

                        key.SetValue("WindowMode", checkWindowMode.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                        
                        int vol = (int)sliderSound.Value;
                        // With sound unchecked the volume is written as 0 too, so the next load
                        // shows the slider at 0.
                        if (checkSound.IsChecked == true)
                        {
                            key.SetValue("SoundOnOFF", 1, RegistryValueKind.DWord);
                            key.SetValue("VolumeLevel", vol, RegistryValueKind.DWord);
                        }
                        else
                        {
                            key.SetValue("SoundOnOFF", 0, RegistryValueKind.DWord);
                            key.SetValue("VolumeLevel", 0, RegistryValueKind.DWord);
                        }

                        key.SetValue("MusicOnOFF", checkMusic.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                        
                        if (comboLanguage.SelectedItem is ComboBoxItem langItem)
                        {
                            string lang = langItem.Tag.ToString();
                            key.SetValue("LangSelection", lang, RegistryValueKind.String);
                        }
                    }
                }
                // DialogResult is set only on success; after an error the window stays open behind
                // the message box.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) 
        { 
            this.Close(); 
        }
    }
}
