/*
 * String holders in which Tolerances keeps flat entries and an AddToleranceDialog created inline;
 * all strings start empty. AddToleranceDialog is not marked [Serializable].
 */
using System;

namespace Libraries.Internationalization
{

    [Serializable]
    public class Tolerances
    {
        public string DeleteToleranceModalMsg = "";
        public AddToleranceDialog addToleranceDialog = new();
        public string GostTab = "";
        public string StandardTab = "";
        public string GostName = "";
        public string AccuracyLbl = "";
    }


    public class AddToleranceDialog
    {
        public string Label = "";
        public string Placeholder = "";
        public string OffsetLbl = "";
        public string FissureLbl = "";
        public string AcceptableLbl = "";
        public string GreatLbl = "";
    }
}
