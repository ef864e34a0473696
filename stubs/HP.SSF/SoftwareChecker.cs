// Stand-in for the vendor's printer software service client (HP.SSF), which no registry serves.
// The service is not reached: the software list is a JSON file named by the environment variable
// SSF_CATALOG, an array of SwlsObject entries, each with the ProductLine, ProductNumber and
// ProductFeature it is for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Models
{
    public class SwlsObject
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string FtpURL { get; set; }
        public string Status { get; set; }
        public string SoftwareId { get; set; }
        public string Type { get; set; }
        public string UpgradeCode { get; set; }
    }
}

namespace HP.SSF.Controllers.Pit
{
    public class PitArgs
    {
        public string CC { get; set; }
        public string Client { get; set; }
        public string LC { get; set; }
        public string OS { get; set; }
        public string ProductLine { get; set; }
        public string ProductNumber { get; set; }
        public string ProductFeature { get; set; }
    }

    public class SoftwareChecker
    {
        public SoftwareChecker(string serviceUrl)
        {
        }

        /// <summary>
        /// The software listed for the product line, number and feature asked; an unreadable list
        /// throws.
        /// </summary>
        public List<SwlsObject> GetSoftware(PitArgs args)
        {
            string json = File.ReadAllText(Environment.GetEnvironmentVariable("SSF_CATALOG"));
            return new JavaScriptSerializer().Deserialize<List<ProductSoftware>>(json)
                .FindAll(o => Same(o.ProductLine, args.ProductLine) && Same(o.ProductNumber, args.ProductNumber) && Same(o.ProductFeature, args.ProductFeature))
                .ConvertAll(o => (SwlsObject)o);
        }

        private static bool Same(string listed, string asked)
        {
            return string.Equals(listed ?? "", asked ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private class ProductSoftware : SwlsObject
        {
            public string ProductLine { get; set; }
            public string ProductNumber { get; set; }
            public string ProductFeature { get; set; }
        }
    }
}
