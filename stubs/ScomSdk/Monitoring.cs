// STAND-IN: not SCOM's SDK. Alerts, events and their criteria for the stand-in management
// server in ManagementGroup.cs. A criteria is one or more "Property op 'value'" terms joined by
// AND, with op = or >; each term is compared with the item's property.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class MonitoringAlert
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Severity { get; set; }

        public string Priority { get; set; }

        public byte ResolutionState { get; set; }

        public Guid MonitoringObjectId { get; set; }

        public string MonitoringObjectDisplayName { get; set; }

        public DateTime TimeRaised { get; set; }

        public DateTime TimeAdded { get; set; }

        public DateTime LastModified { get; set; }

        internal ManagementGroup ManagementGroup { get; set; }

        /// <summary>
        /// Saves the changed alert on its management server, which marks it modified now, to the
        /// millisecond as the server keeps its times.
        /// </summary>
        public void Update(string comment)
        {
            DateTime now = DateTime.UtcNow;
            LastModified = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
            ManagementGroup.UpdateAlert(this);
        }
    }

    public class MonitoringEvent
    {
        public Guid Id { get; set; }

        public int Number { get; set; }

        public string Description { get; set; }

        public string Channel { get; set; }

        public string PublisherName { get; set; }

        public string LoggingComputer { get; set; }

        public int LevelId { get; set; }

        public Guid MonitoringObjectId { get; set; }

        public string MonitoringObjectDisplayName { get; set; }

        public DateTime TimeGenerated { get; set; }

        public DateTime TimeAdded { get; set; }
    }

    public class MonitoringAlertCriteria : MonitoringCriteria
    {
        public MonitoringAlertCriteria(string criteria) : base(criteria)
        {
        }
    }

    public class MonitoringEventCriteria : MonitoringCriteria
    {
        public MonitoringEventCriteria(string criteria) : base(criteria)
        {
        }
    }

    public abstract class MonitoringCriteria
    {
        /// <summary>
        /// This stub accepts only AND-joined terms using = or &gt;. The SCOM SDK's criteria
        /// language also has OR, &lt;, &lt;=, !=, LIKE and other operators, which throw
        /// ArgumentException here.
        /// </summary>
        private static readonly Regex term = new Regex(@"^\s*(\w+)\s*(=|>)\s*'([^']*)'\s*$");

        private readonly Match[] terms;

        protected MonitoringCriteria(string criteria)
        {
            terms = Regex.Split(criteria, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(t => term.Match(t)).ToArray();
            if (terms.Any(t => !t.Success))
                throw new ArgumentException("Invalid criteria: " + criteria);
        }

        internal bool Matches(object item)
        {
            return terms.All(t => Matches(item, t.Groups[1].Value, t.Groups[2].Value, t.Groups[3].Value));
        }

        private static bool Matches(object item, string propertyName, string op, string literal)
        {
            var property = item.GetType().GetProperty(propertyName);
            if (property == null)
                throw new ArgumentException("Unknown property in criteria: " + propertyName);
            object value = property.PropertyType == typeof(Guid) ? new Guid(literal)
                : Convert.ChangeType(literal, property.PropertyType, CultureInfo.InvariantCulture);
            int comparison = Comparer.DefaultInvariant.Compare(property.GetValue(item), value);
            return op == "=" ? comparison == 0 : comparison > 0;
        }
    }
}
