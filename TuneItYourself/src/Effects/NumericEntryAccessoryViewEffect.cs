/*
 * Declares two routing effects that Xamarin.Forms resolves at runtime, by the id passed to each
 * base constructor, to effects registered in the platform projects.
 */
using Xamarin.Forms;

namespace TuneItYourself.Effects
{
    public class NegativeNumericEntryAccessoryViewEffect : RoutingEffect
    {
        public NegativeNumericEntryAccessoryViewEffect(): base("net.melnetia.tuneityourself.NegativeNumericEntryAccessoryViewEffect")
        {

        }
    }

    public class NumericEntryAccessoryViewEffect : RoutingEffect
    {
        public NumericEntryAccessoryViewEffect(): base("net.melnetia.tuneityourself.NumericEntryAccessoryViewEffect")
        {

        }
    }
}
