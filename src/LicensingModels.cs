/*
 * Holds the data objects that licensing results are copied into, plus parsers for two packed field
 * strings. Feature derives CalculatedValue and FormatedExpirationDate whenever Value or Expiration
 * is set. ElementPool and ConsumptionToken are filled by LicensingLogic's pool and token queries.
 * FeatureExpirationInfo splits a "name=date;..." string into per-feature end dates, and
 * MessagesInfo parses a JSON list of messages and marks which ones fall inside their date window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorteBex
{
    /// <summary>
    /// Value and Expiration each rerun the expiration logic when set, so the derived properties
    /// come out the same whatever order the two are assigned in.
    /// </summary>
    public class Feature
    {
        private bool _value;
        private DateTime? _expiration;

        public string Name { get; set; }
        public bool Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;

                //Recalculate Expiration
                Expiration = _expiration;
            }
        }
        public DateTime? Expiration 
        {
            get
            {
                return _expiration;
            }
            set
            {
                // With a null expiration, CalculatedValue equals Value and the text is empty. A
                // date before the local DateTime.Now forces CalculatedValue to false with the text
                // "Expired". A later date keeps Value and uses AppUtils.ExpiresIn for the text.
                _expiration = value;
                bool calculatedValue = Value;
                string formatedExpirationDate = string.Empty;

                if (_expiration != null)
                {
                    if (_expiration < DateTime.Now)
                    {
                        calculatedValue = false;
                        formatedExpirationDate = "Expired";
                    }
                    else
                    {
                        formatedExpirationDate = AppUtils.ExpiresIn((DateTime)Expiration);
                    }
                }
                FormatedExpirationDate = formatedExpirationDate;
                CalculatedValue = calculatedValue;
            }
        }
        public string FormatedExpirationDate { get; set; }
        public bool CalculatedValue { get; set; }
    }

    public class ElementPool : Feature
    {
        /// <summary>
        /// Copies four properties. Expiration is not copied, so the target keeps its own
        /// expiration, and its Value setter recomputes against that. Consumed on a ConsumptionToken
        /// is not copied either.
        /// </summary>
        public virtual void Copy(ElementPool ep)
        {
            Name = ep.Name;
            Value = ep.Value;
            ValueAmt = ep.ValueAmt;
            ValueMax = ep.ValueMax;
        }

        public long ValueAmt { get; set; }
        public long ValueMax { get; set; }
    }
    public class ConsumptionToken : ElementPool
    {
        public long Consumed { get; set; }
    }

    public class Agility
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class FeatureExpiration
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTime Date { get; set; }
    }
    
    public class FeatureExpirationInfo 
    {
        /// <summary>
        /// Rows are split on ";" and each row on "=". A name starting with "f." loses that prefix
        /// and gets type "F"; any other name gets "N". Dates must match dd/MM/yyyy or d/M/yyyy in
        /// the invariant culture, and rows that fail to parse are skipped. A null input gives an
        /// empty list.
        /// </summary>
        public FeatureExpirationInfo(string fieldValue)
        {
            fieldValue = fieldValue ?? string.Empty;
            var provider = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
            List = new List<FeatureExpiration>();
            var rows = fieldValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var row in rows)
            {
                var col = row.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                // "a=b=c" yields three parts and is skipped, as is any row where one side is
                // empty.
                if (col.Count() == 2)
                {
                    var name = col[0];
                    var type = "N";
                    if (name.StartsWith("f."))
                    {
                        name = name.Substring(2);
                        type = "F";
                    }
					DateTime date = new DateTime();
                    if(DateTime.TryParseExact(col[1], new string[] {"dd/MM/yyyy", "d/M/yyyy" }, provider, System.Globalization.DateTimeStyles.AdjustToUniversal, out date))
					{
						// Stores the last second of the parsed day (next midnight minus one
						// second), so a feature stays valid through its whole expiry day.
						List.Add(new FeatureExpiration
						{
							Date = date.AddDays(1).AddSeconds(-1),
							Name = name,
							Type = type
						});
					}
                }
            }
        }

        public DateTime? GetFeatureExpirationDate(string name)
        {
            return GetFeatureExpirationDate(name, "N");
        }

        public DateTime? GetFloatingFeatureExpirationDate(string name)
        {
            return GetFeatureExpirationDate(name, "F");
        }

        /// <summary>
        /// Returns the first entry matching both name and type, so the earliest duplicate wins.
        /// Returns null when nothing matches.
        /// </summary>
        private DateTime? GetFeatureExpirationDate(string name, string type)
        {
            DateTime? expirationDate = null;
            var item = List.Where(x => x.Name == name && x.Type == type).FirstOrDefault();
            if (item != null)
                expirationDate = item.Date;
            return expirationDate;
        }

        public List<FeatureExpiration> List { get; set; }
    }

    public class Processes
    {
        public int Max { get; set; }
        public int Available { get; set; }
    }

    public class AuthData {
        public string Password { get; set; }
        public string Username { get; set; }
    }
    public class Message
    {
        /// <summary>
        /// Must be called after From and To are set; setting those properties does not trigger it.
        /// ToDate is moved to the last second of its day, and the window is inclusive at both ends.
        /// A missing or unparsable bound leaves that side open, so a message with neither bound is
        /// always Valid.
        /// </summary>
        public void CalculateValues()
        {
            var timeNow = DateTime.Now;
            FromDate = StringToDate(From);
            ToDate = StringToDate(To);
            if (ToDate != null)
            {
                ToDate = ((DateTime)ToDate).AddDays(1).AddSeconds(-1);
            }
            Valid = false;
            if ((FromDate == null || FromDate <= timeNow ) && (ToDate == null || ToDate >= timeNow))
            {
                Valid = true;
            }
        }

        private DateTime? StringToDate(string value)
        {
            var provider = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
            DateTime date ;
            DateTime? returnValue = null;
            // Uses the same two formats as FeatureExpirationInfo. A null or unparsable string
            // returns null.
            if (DateTime.TryParseExact(value, new string[] { "dd/MM/yyyy", "d/M/yyyy" }, provider, System.Globalization.DateTimeStyles.AdjustToUniversal, out date))
            {
				returnValue = date;
            }
            return returnValue;
        }

        public string From { get; set; }
        public string To { get; set; }
        public string Msg { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public bool Valid { get; set; }
    }

    public class MessagesInfo 
    {
        public MessagesInfo(string fieldValue)
        {
            fieldValue = fieldValue ?? string.Empty;
            // Every ";" becomes "," before parsing, which also changes any semicolons inside
            // message text. Any deserialization exception is swallowed, leaving an empty list, and
            // each message then computes its own Valid flag.
            fieldValue = fieldValue.Replace(";", ",");
            try
            {
                List = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Message>>(fieldValue);
            }
            catch
            {

            }
            List = List ?? new List<Message>();
            List.ForEach(x => x.CalculateValues());
        }

        public List<Message> CurrentMessages
        {
            get
            {
                // Builds a new list on each read, with valid messages first. OrderByDescending is
                // stable, so the original order is kept within each group.
                return List.OrderByDescending(x => x.Valid).ToList();
            }
        }

        public List<Message> List { get; set; }
    }
}
