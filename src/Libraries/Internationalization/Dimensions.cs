/*
 * Serializable holder of five string entries, all prefixed ResultsRecalculationModal and
 * defaulting to empty strings, with no logic.
 */
using System;

namespace Libraries.Internationalization
{

    [Serializable]
    public class Dimensions
    {
        public string ResultsRecalculationModalTitle = "";
        public string ResultsRecalculationModalBody = "";
        public string ResultsRecalculationModalUpdateAllBtn = "";
        public string ResultsRecalculationModalCancelBtn = "";
        public string ResultsRecalculationModalUpdateCurrentBtn = "";
    }
}
