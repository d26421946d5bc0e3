/*
 * Lists the selectable ringtones and notification sounds as name and file URI pairs, each list
 * starting with an entry that points at the same silent file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RalriRix.Resources {
    public class Sounds {
        public Sounds() {}

        public class SoundEntry {
            public String Name { get; set; }
            public Uri Location { get; set; }

            /// <summary>
            /// The string must be an absolute URI; a malformed one throws while the static lists
            /// are built, when the class is first used.
            /// </summary>
            public SoundEntry(String name, String location) {
                Name = name;
                Location = new Uri(location);
            }
        }

        /// <summary>
        /// siteoforigin pack URIs name files beside the installed application rather than compiled
        /// resources, so these files must ship alongside it.
        /// </summary>
        public static List<SoundEntry> Ringtones = new List<SoundEntry> {
            new SoundEntry("(No Ringtone)", @"pack://siteoforigin:,,,/Assets/silent.mp3"),
            new SoundEntry("Ringtone 1", @"pack://siteoforigin:,,,/Assets/Ringtones/ringtone_1.mp3"),
            new SoundEntry("Ringtone 2", @"pack://siteoforigin:,,,/Assets/Ringtones/ringtone_2.mp3"),
            new SoundEntry("Ringtone 3", @"pack://siteoforigin:,,,/Assets/Ringtones/ringtone_3.mp3"),
        };

        public static List<SoundEntry> NotificationSounds = new List<SoundEntry> {
            new SoundEntry("(No Notification Sound)", @"pack://siteoforigin:,,,/Assets/silent.mp3"),
            new SoundEntry("Notification 1", @"pack://siteoforigin:,,,/Assets/NotificationSounds/notification_1.mp3"),
            new SoundEntry("Notification 2", @"pack://siteoforigin:,,,/Assets/NotificationSounds/notification_2.mp3"),
            new SoundEntry("Notification 3", @"pack://siteoforigin:,,,/Assets/NotificationSounds/notification_3.mp3"),
        };
    }
}
