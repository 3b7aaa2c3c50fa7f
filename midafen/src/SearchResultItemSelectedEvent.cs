/*
 * Prism event whose subscribers receive the selected SearchResultItem on each publish.
 */
using Prism.Events;

namespace midafen
{
    public class SearchResultItemSelectedEvent : PubSubEvent<SearchResultItem>
    {
        public SearchResultItemSelectedEvent() { }
    }
}
