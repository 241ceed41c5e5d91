/*
 * Checks the complete submit code: the old output table is dropped conditionally, the table is
 * recreated from the SELECT, and the code ends with QUIT.
 */
using GARRETRA.EG.QueryModel;
using Xunit;

namespace QueryModel.Tests
{
    public class SubmitTests
    {
        [Fact]
        public void SubmitStringCreatesTheOutputTableFromTheSelectedColumns()
        {
            Table cars;
            EGQueryModel query = Catalog.CarsQuery(out cars);
            query.AddResultItem(cars, "Make", string.Empty, 0);
            query.AddResultItem(cars, "Price", string.Empty, 0);
            query.SetOutputLocation("WORK", "CAR_PRICES");

            // The code is not normalized here, so each assertion checks a fragment that fits on
            // one line.
            string code = query.GetSubmitString(true);

            Assert.Contains("%_eg_conditional_dropds(WORK.CAR_PRICES);", code);
            Assert.Contains("CREATE TABLE WORK.CAR_PRICES AS", code);
            Assert.Contains("SELECT t1.Make,", code);
            Assert.Contains("t1.Price", code);
            Assert.Contains("FROM SALES.CARS t1;", code);
            Assert.EndsWith("QUIT;", code);
        }
    }
}
