/*
 * Wraps an Npgsql data source with three command helpers, Execute, Scalar and Query, that all go
 * through Run, plus a schema bootstrap and an ambient transaction. OpenConnection must be called
 * first: it creates the data source and runs the CREATE ... IF NOT EXISTS script. Run reads the
 * transaction held in an AsyncLocal; without one it opens a connection for the single command and
 * disposes it afterwards, with one it reuses the transaction's connection and leaves its lifetime
 * to Transaction.Dispose.
 */
using Npgsql;

namespace DBMS;

/// <summary>
/// The service's PostgreSQL database. Each call takes a pooled connection of its own, so
/// concurrent requests never share one mid-command; while a transaction from BeginTransaction is
/// open, every call of that flow runs on the transaction's connection instead.
/// </summary>
public class PostgreSQL
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script at each start leaves existing
    /// tables and data untouched, and a column added here is not added to a table that already
    /// exists; pgcrypto supplies gen_random_uuid and the crypt function used for password checks.
    /// </summary>
    private const string Schema = """
        CREATE EXTENSION IF NOT EXISTS pgcrypto;
        CREATE TABLE IF NOT EXISTS users (
            id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            email text NOT NULL UNIQUE,
            password_hash text NOT NULL,
            created_at timestamptz NOT NULL DEFAULT now());
        CREATE TABLE IF NOT EXISTS subscriptions (
            id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            product_type integer NOT NULL,
            subscription_code text NOT NULL,
            suspension_status integer NOT NULL DEFAULT 0,
            start_date timestamptz NOT NULL DEFAULT now(),
            end_date timestamptz,
            device_licenses integer NOT NULL DEFAULT 0,
            hub_licenses integer NOT NULL DEFAULT 0,
            license_start_date timestamptz,
            license_end_date timestamptz);
        CREATE TABLE IF NOT EXISTS user_access (
            id_user uuid NOT NULL REFERENCES users (id),
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            access_level text NOT NULL DEFAULT 'owner',
            PRIMARY KEY (id_user, id_subscription));
        CREATE TABLE IF NOT EXISTS hub_bindings (
            id uuid PRIMARY KEY,
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            hub_instance_id text NOT NULL,
            bound_by uuid NOT NULL,
            hub_credential_hash text NOT NULL,
            binding_version text NOT NULL,
            bound_at timestamptz NOT NULL DEFAULT now(),
            released_at timestamptz,
            released_by uuid);
        CREATE TABLE IF NOT EXISTS client_attach_grants (
            id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            id_hub_binding uuid NOT NULL REFERENCES hub_bindings (id),
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            grant_scope text NOT NULL,
            secret_hash text NOT NULL,
            expires_at timestamptz NOT NULL,
            max_uses integer,
            use_count integer NOT NULL DEFAULT 0,
            created_by uuid,
            label text,
            credential_mode text NOT NULL,
            created_at timestamptz NOT NULL DEFAULT now(),
            revoked_at timestamptz);
        CREATE TABLE IF NOT EXISTS endpoints (
            id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            machine_id text NOT NULL,
            signature text NOT NULL,
            id_hub_binding uuid REFERENCES hub_bindings (id),
            kind text NOT NULL,
            version text NOT NULL,
            created_at timestamptz NOT NULL DEFAULT clock_timestamp(),
            deleted_at timestamptz);
        CREATE TABLE IF NOT EXISTS licensing_attach_rate_limits (
            ip text NOT NULL,
            window_start bigint NOT NULL,
            attempts integer NOT NULL,
            PRIMARY KEY (ip, window_start));
        CREATE TABLE IF NOT EXISTS licensing_audit (
            id bigserial PRIMARY KEY,
            action text NOT NULL,
            outcome text NOT NULL,
            reason text,
            id_subscription uuid,
            id_hub_binding uuid,
            id_endpoint uuid,
            id_user uuid,
            context jsonb,
            created_at timestamptz NOT NULL DEFAULT now());
        """;

    /// <summary>
    /// AsyncLocal keeps the transaction per async flow: code that follows BeginTransaction in the
    /// same flow sees it, while requests running at the same time in other flows do not.
    /// </summary>
    private readonly AsyncLocal<Transaction?> _transaction = new();
    /// <summary>
    /// Null until OpenConnection; the DataSource property throws while it is null.
    /// </summary>
    private NpgsqlDataSource? _dataSource;

    /// <summary>Connects and creates whatever part of the schema is missing.</summary>
    public void OpenConnection(string connectionString)
    {
        _dataSource = NpgsqlDataSource.Create(connectionString);
        // Runs the whole multi-statement script as one command, outside any transaction.
        Execute(Schema);
    }

    /// <summary>Disposed without Commit, the transaction rolls back.</summary>
    public Transaction BeginTransaction()
    {
        // The connection opened here belongs to the returned Transaction, which disposes it.
        var connection = DataSource.OpenConnection();
        var transaction = new Transaction(this, connection, connection.BeginTransaction());
        // From here until Dispose clears it, every Run in this async flow joins the transaction.
        _transaction.Value = transaction;
        return transaction;
    }

    /// <summary>Serializes work on one subscription until the current transaction ends.</summary>
    public void AcquireSubscriptionAdvisoryLock(Guid idSubscription) =>
        Execute("SELECT pg_advisory_xact_lock(hashtextextended(@id::text, 0))", ("id", idSubscription));

    /// <summary>
    /// Returns the affected row count; the table classes compare it with 1 to report success.
    /// </summary>
    public int Execute(string sql, params (string Name, object? Value)[] parameters) =>
        Run(sql, parameters, command => command.ExecuteNonQuery());

    /// <summary>
    /// A null or DBNull result, or one of another type, yields default(T), for example 0 for int or
    /// null for string.
    /// </summary>
    public T? Scalar<T>(string sql, params (string Name, object? Value)[] parameters) =>
        Run(sql, parameters, command => command.ExecuteScalar() is T value ? value : default);

    /// <summary>
    /// The reader is read to the end and closed inside Run, so the list is complete before the
    /// connection is disposed.
    /// </summary>
    public List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> map, params (string Name, object? Value)[] parameters) =>
        Run(sql, parameters, command =>
        {
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
                rows.Add(map(reader));
            return rows;
        });

    private NpgsqlDataSource DataSource =>
        _dataSource ?? throw new InvalidOperationException("OpenConnection has not been called.");

    private T Run<T>(string sql, (string Name, object? Value)[] parameters, Func<NpgsqlCommand, T> run)
    {
        var transaction = _transaction.Value;
        // Without a transaction each call takes its own connection from the data source's pool.
        var connection = transaction?.Connection ?? DataSource.OpenConnection();
        try
        {
            using var command = new NpgsqlCommand(sql, connection, transaction?.NpgsqlTransaction);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return run(command);
        }
        finally
        {
            // Only a connection opened by this call is disposed; a transaction's connection stays
            // open for the next command.
            if (transaction is null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Returned by BeginTransaction; disposing it clears the ambient transaction and releases the
    /// connection, rolling back unless Commit ran.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly PostgreSQL _owner;
        /// <summary>
        /// Set only after a successful Commit, so Dispose knows whether to roll back.
        /// </summary>
        private bool _committed;

        internal Transaction(PostgreSQL owner, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            _owner = owner;
            Connection = connection;
            NpgsqlTransaction = transaction;
        }

        internal NpgsqlConnection Connection { get; }
        internal NpgsqlTransaction NpgsqlTransaction { get; }

        public void Commit()
        {
            // If Commit throws, _committed stays false and Dispose still attempts the rollback.
            NpgsqlTransaction.Commit();
            _committed = true;
        }

        public void Dispose()
        {
            // Cleared before rollback and disposal so later calls in this flow stop using this
            // connection.
            _owner._transaction.Value = null;
            if (!_committed)
                NpgsqlTransaction.Rollback();
            NpgsqlTransaction.Dispose();
            Connection.Dispose();
        }
    }
}
