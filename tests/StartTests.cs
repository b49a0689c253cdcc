/*
 * Hands FormDriver an insert of four IbmSaItem rows, three stamped 1900-01-01, and expects one
 * message reporting three unprocessed rows.
 */
using System.Linq;
using Xunit;

namespace UpdateFromPosIbmSa.Tests {
	public class StartTests {
		[Fact]
		public void Load_reports_the_rows_still_stamped_1900()
		{
			using (FormDriver driver = new FormDriver(@"INSERT INTO IbmSaItem (ItemCode, AuditTime) VALUES
				('0000000000011', '1900-01-01'), ('0000000000012', '1900-01-01'), ('0000000000013', '1900-01-01'), ('0000000000014', '2026-01-01')"))
			{
				// Single fails unless exactly one message exists; the expected 3 leaves out the
				// row stamped 2026.
				Assert.EndsWith("INFO: 3 UNPROCESSED ROWS in IbmSaItem", driver.Messages.Single());
			}
		}
	}
}
