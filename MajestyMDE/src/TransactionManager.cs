/*
 * Creates a TransactionScope that joins any ambient transaction, reads uncommitted data and uses
 * the maximum allowed timeout. The caller must complete and dispose it.
 */
using System.Transactions;

namespace MajestyMDE
{
    public class TransactionManager
    {
        public static TransactionScope GetDefault()
        {
            var transactionOptions = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadUncommitted,
                Timeout = System.Transactions.TransactionManager.MaximumTimeout
            };

            return new TransactionScope(TransactionScopeOption.Required, transactionOptions);

        }
    }
}
