using System.ComponentModel.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA.ORDCNFM;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Propello;

namespace AlveTro.Common.Tests;

public class ModelFindsTests
{
    [Fact]
    public async Task Order_confirmation_keeps_each_H02_order_with_its_own_items()
    {
        var file = Path.GetTempFileName();
        try
        {
            string H02(string invoice) => ("H02" + "001234" + invoice.PadRight(10) + "20240305").PadRight(80);
            string OC1(string invoice, string item) => ("OC1" + "001234" + " " + invoice.PadRight(7) + "20240305" + item).PadRight(250);
            File.WriteAllLines(file, [H02("1111111"), OC1("1111111", "100001"), H02("2222222"), OC1("2222222", "200002")]);

            var doc = (await DRAVEZA_ORDCNFM_010.LoadDocumentAsync(file, null)).Value!;

            Assert.Equal(["1111111", "2222222"], doc.Orders.Select(o => o.BillingInvoiceNumber.Trim()));
            Assert.Equal(["100001", "200002"], doc.Orders.Select(o => Assert.Single(o.Details).ItemNumber));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Price_change_row_from_the_constructor_passes_its_own_validation()
    {
        var row = new PriceChangeImport(new mainTable { SKU = "ABC123", StoreNumber = "12", FuturePrice = 9.99m });

        Assert.True(Validator.TryValidateObject(row, new ValidationContext(row), new List<ValidationResult>(), true));
    }

    [Fact]
    public void Enterprise_evaluation_edition_is_read_as_evaluation()
    {
        var server = new SqlServerInstance { Edition = "Enterprise Evaluation Edition (64-bit)" };

        Assert.Equal(SqlServerEdition.Evaluation, server.SqlEdition);
        Assert.True(server.IsSharedServerEdition);
    }
}
