/*
 * Session record that groups practices under an owner with start, end, creation and update times.
 * Every member is a plain auto-property, so the Practices list stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.DataObjects {
    public class PracticeSession {
        // Sessions are used to store and retrieve multiple Practices in a given time frame.
        // They have a title and description (Notes).

        public string Id { get; set; }
        public string OwnerId { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Title { get; set; }
        public List<Practice> Practices { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
