/*
 * Collects a path build's outcome as an integer status, OK or FAIL, together with an ordered list
 * of PathBuildError entries that AddError appends to.
 */
using System.Collections;

namespace VisualPathBuilderLib.Results
{
    public class PathBuildResult
    {
        public const int OK = 1;
        public const int FAIL = 0;

        /// <summary>
        /// The status starts as FAIL, so a result reads as OK only after a caller sets it.
        /// </summary>
        private int result = FAIL;
        private ArrayList errors = new ArrayList();

        public void AddError(string message, VPCertificate errorCert)
        {
            errors.Add(new PathBuildError(message, errorCert));
        }

        public void AddError(string message)
        {
            errors.Add(new PathBuildError(message));
        }
 
        public ArrayList Errors
        {
            get{return errors;}
        }

        public int Result
        {
            get { return result; }
            set { result = value; }
        }
    }
}
