/*
 * Holds a license agreement's file location, update date and text content as bindable properties;
 * each setter hands its backing field and the public property name to the inherited SetProperty.
 */
using FaxAssistManager.Helpers;
using System;

namespace FaxAssistManager.Models
{
    public class LicenseAgreementModel : BindableBase
    {
        private string fileLocation;
        public string FileLocation
        {
            get
            {
                return fileLocation;
            }
            set
            {
                SetProperty(ref fileLocation, value, "FileLocation");
            }
        }

        /// <summary>
        /// The field and property names differ, and the setter passes the property name
        /// "UpdatedDate". The value stays DateTime.MinValue until it is assigned.
        /// </summary>
        private DateTime updateDate;
        public DateTime UpdatedDate
        {
            get
            {
                return updateDate;
            }
            set
            {
                SetProperty(ref updateDate, value, "UpdatedDate");
            }
        }

        private string licenseAgreementContent;
        public string LicenseAgreementContent
        {
            get
            {
                return licenseAgreementContent;
            }
            set
            {
                SetProperty(ref licenseAgreementContent, value, "LicenseAgreementContent");
            }
        }
    }
}
