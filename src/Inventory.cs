/*
 * Holds the outcome of a registry scan as three lists of text and derives from them whether
 * installing may proceed, plus a combined report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AlroVel {
    internal sealed class Inventory {
        public readonly List<string> Installed = new List<string>();
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Notes = new List<string>();

        public bool AlreadyInstalled {
            get { return Installed.Count > 0; }
        }

        public bool CanInstall {
            // Any error blocks installation even when nothing was found.
            get { return !AlreadyInstalled && Errors.Count == 0; }
        }

        public string Detail {
            get {
                // Lines come in fixed order, installed entries, then errors, then notes, each with
                // its own prefix; empty lists give an empty string.
                return String.Join(Environment.NewLine,
                    Installed.Select(delegate (string s) { return "Installed: " + s; })
                    .Concat(Errors.Select(delegate (string s) { return "Error: " + s; }))
                    .Concat(Notes.Select(delegate (string s) { return "Note: " + s; })));
            }
        }
    }
}
