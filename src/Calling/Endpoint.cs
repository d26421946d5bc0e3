/*
 * Subclasses the library endpoint so that its callbacks, which can arrive on threads the library
 * has not registered, first register that thread through Calling.PJSIPRegister and then run the
 * base handler unchanged.
 */
using RalriRix.Models;

namespace RalriRix.Calling
{
    public class Endpoint : global::Endpoint
    {
        /// <summary>
        /// Dispose adds nothing over the base; the callback overrides below differ only in which
        /// base handler they forward to.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        public override void onNatCheckStunServersComplete(OnNatCheckStunServersCompleteParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onNatCheckStunServersComplete(prm);
        }

        public override void onNatDetectionComplete(OnNatDetectionCompleteParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onNatDetectionComplete(prm);
        }

        public override void onSelectAccount(OnSelectAccountParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onSelectAccount(prm);
        }

        public override void onTimer(OnTimerParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onTimer(prm);
        }

        public override void onTransportState(OnTransportStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onTransportState(prm);
        }
    }
}
