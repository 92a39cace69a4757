/*
 * Turns a text dump of OCSP responses into BouncyCastle response objects. setResponseData cleans
 * the text, splits it into Base64 chunks, decodes each one and keeps its basic response in a fixed
 * array. The getters read that array by the index a response was stored at, so setResponseData
 * must run first.
 */
using System;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Asn1;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.X509;
using VisualPathBuilderLib;
using Org.BouncyCastle.Math;
using System.IO.Ports;

namespace OCSPResponseViewer.Formatter
{
    class ResponseFormatter
    {
        /// <summary>
        /// Holds up to 100 basic responses in the order they were parsed; slots that were never
        /// filled stay null.
        /// </summary>
        private BasicOcspResp[] basicResponses = new BasicOcspResp[100];
        private string responseData;

        public BasicOcspResp getBasicResponse(int basicRespID)
        {
            return basicResponses[basicRespID];
        }

        public ResponseFormatter()
        {
        }

        public int getVersion(int basicRespID)
        {
            return basicResponses[basicRespID].Version;
        }

        public SingleResp getSingleResp(int basicRespID, int index)
        {
            // An index outside the response's list of single responses gives null instead of an
            // exception.
            if (index >= 0 && index < getBasicResponse(basicRespID).Responses.Length)
            {
                return getBasicResponse(basicRespID).Responses[index];
            }
            return null;
        }
        public string getProducedAt(int basicRespID)
        {
            DateTime producedAt = basicResponses[basicRespID].ProducedAt;
            // Converts to UTC first; ToLongDateString then keeps only the date and drops the time
            // of day.
            producedAt = producedAt.ToUniversalTime();
            return producedAt.ToLongDateString();
        }
        public int setResponseData(string responseData)
        {
            // Removes the heading and turns line breaks and some other characters into spaces, so
            // the dump becomes one line.
            responseData = responseData.Replace("Received OCSP Responses", "");
            responseData = responseData.Replace('\u00A0', ' ');
            responseData = responseData.Replace('\u0010', ' ');
            responseData = responseData.Replace('\u0013', ' ');
            responseData = responseData.Replace('\r', ' '); // carriage return
            responseData = responseData.Replace('\n', ' '); // line feed
            // Trims trailing spaces so the loop ends once the last chunk has been used.
            responseData = responseData.TrimEnd(' ');
            string tempString = responseData;
            int numBasicResponses = 0;
            while (tempString != null && tempString.Length > 0)
            {
                int colonIndex = tempString.IndexOf(':');
                // Skips the colon and the one character after it, so 'Response 1: MIIB...' leaves
                // 'MIIB...'.
                tempString = tempString.Substring(colonIndex + 2);
                int nextResponseStartIndex = tempString.IndexOf("Response");
                if (nextResponseStartIndex == -1)
                {
                    // With no further label, the chunk runs to the end of the text.
                    nextResponseStartIndex = tempString.Length;
                }
                // Any trailing space in the chunk is fine, because Base64 decoding ignores white
                // space.
                string responseContents = tempString.Substring(0, nextResponseStartIndex);
                OcspResp response = new OcspResp(Convert.FromBase64String(responseContents)); // builds an OcspResp from one response's data
                // perform response null error checking here
                if (responseContents == null)
                {
                    MessageBox.Show("The response data was invalid");
                }
                else
                {
                    // get BasicOCSPResponse information
                    basicResponses[numBasicResponses] = (BasicOcspResp)response.GetResponseObject();
                    numBasicResponses++;
                    // Moves the text to the next label so the next pass finds its colon.
                    tempString = tempString.Substring(nextResponseStartIndex);
                }
            }
            // Valid basicRespID values for the getters run from 0 to this count minus one.
            return numBasicResponses;
        }
    }
}
