using System;
using System.Data.SqlClient;
using System.Globalization;
using LORVIDEX.Core.Connectors;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Classifies a raw SqlException into the failure categories the adapter surfaces differently, keeping
    /// the vendor error number attached for the support note while the category drives the operator message.
    /// </summary>
    public sealed class ImageNet5SqlException : Exception
    {
        public ImageNet5SqlException(ImageNet5SqlFailureCategory category, int number, Exception inner)
            : base("IMAGEnet 5 database " + category + " (sql=" + number.ToString(CultureInfo.InvariantCulture) + ").", inner)
        {
            Category = category;
            Number = number;
        }

        public ImageNet5SqlFailureCategory Category { get; private set; }

        public int Number { get; private set; }

        public static ImageNet5SqlException From(SqlException ex)
        {
            int number = ex.Number;
            string message = ex.Message ?? string.Empty;

            ImageNet5SqlFailureCategory category;
            if (number == 26
                || message.IndexOf("SQL Server Browser", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Error Locating Server/Instance Specified", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                category = ImageNet5SqlFailureCategory.InstanceNotResolved;
            }
            else if (number == 2 || number == 40 || number == -2 || number == -1 || number == 1231 || number == 53 || number == 258
                     || number == 18456 || number == 18452 || number == 4060
                     || number == 11001 || number == 10060 || number == 10061 || number == 10054)
            {
                category = number == 18456 || number == 18452 || number == 4060
                    ? ImageNet5SqlFailureCategory.LoginFailed
                    : ImageNet5SqlFailureCategory.Unreachable;
            }
            else
            {
                category = ImageNet5SqlFailureCategory.Other;
            }

            return new ImageNet5SqlException(category, number, ex);
        }
    }

    /// <summary>
    /// The live IMAGEnet 5 schema: which of the candidate tables are present, how many were looked at,
    /// and whether the scan ran to completion.
    /// </summary>
    public sealed class ImageNet5SchemaScan
    {
        public ImageNet5SchemaScan()
        {
            WithTables = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Complete = true;
        }

        public System.Collections.Generic.HashSet<string> WithTables { get; private set; }

        public int Looked { get; set; }

        public bool Complete { get; set; }
    }
}
