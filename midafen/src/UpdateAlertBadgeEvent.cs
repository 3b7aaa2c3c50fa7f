/*
 * Prism event whose subscribers receive an AlertBadgeModel when it is published.
 */
using Prism.Events;

namespace midafen
{
    public class UpdateAlertBadgeEvent : PubSubEvent<AlertBadgeModel>
    {
        public UpdateAlertBadgeEvent() { }
    }
}
