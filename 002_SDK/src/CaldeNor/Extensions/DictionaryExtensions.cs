namespace CaldeNor.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Finds the id whose name is the given name
        /// </summary>
        /// <param name="dictionary">Names by id</param>
        /// <param name="name">Name to look for</param>
        /// <param name="defaultId">Id returned when no entry has that name</param>
        /// <returns>The id of the name, else defaultId</returns>
        public static int GetIdByName(this Dictionary<int, string> dictionary, string name, int defaultId)
        {
            // This is a linear scan in enumeration order, so with duplicate names the first entry
            // enumerated wins. An empty dictionary or no match returns defaultId.
            foreach (var entry in dictionary)
            {
                if (entry.Value == name)
                {
                    return entry.Key;
                }
            }

            return defaultId;
        }
    }
}
