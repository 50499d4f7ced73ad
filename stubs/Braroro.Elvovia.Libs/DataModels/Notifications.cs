// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataModels.Notifications.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SituationMessage
    {
        public DateTime SituationTime { get; set; }

        public int TypeCode { get; set; }

        public int SubTypeCode { get; set; }

        public Sender Sender { get; set; }

        public List<Parameter> Parameters { get; set; }

        public List<int> UsersId { get; set; }

        public string DeduplicationKey { get; set; }
    }

    public class Sender
    {
        public int Id { get; set; }

        public string Description { get; set; }

        public SenderType Type { get; set; }
    }

    public class SenderType
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class SituationCollection : IEnumerable<SituationMessage>
    {
        public SituationCollection()
        {
        }

        public SituationCollection(IEnumerable<SituationMessage> items)
        {
            Items = items.ToList();
        }

        public List<SituationMessage> Items { get; set; }

        public IEnumerator<SituationMessage> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class User
    {
        public int Id { get; set; }

        public string FullName { get; set; }
    }
}
