using Fdb;

namespace Model
{
    /// <summary>
    /// One table object per entity, all on the connection string of the given name; nothing is
    /// opened here (each command opens its own connection).
    /// </summary>
    public class Callano_DbContext
    {
        private readonly string _connName;

        public Callano_DbContext(string connName)
        {
            _connName = connName;
            Account = new DbTable<Account>(connName);
            Affix = new DbTable<Affix>(connName);
            Auth = new DbTable<Auth>(connName);
            Diary = new DbTable<Diary>(connName);
            Dic = new DbTable<Dic>(connName);
            Dictype = new DbTable<Dictype>(connName);
            Doc = new DbTable<Doc>(connName);
            Events = new DbTable<Events>(connName);
            Friend = new DbTable<Friend>(connName);
            Message = new DbTable<Message>(connName);
            Person = new DbTable<Person>(connName);
            Plan = new DbTable<Plan>(connName);
            Suggestion = new DbTable<Suggestion>(connName);
            Team = new DbTable<Team>(connName);
            Users = new DbTable<Users>(connName);
            UserToken = new DbTable<UserToken>(connName);
            Object = new DbBase(connName);
        }

        public DbTable<Account> Account { get; }
        public DbTable<Affix> Affix { get; }
        public DbTable<Auth> Auth { get; }
        public DbTable<Diary> Diary { get; }
        public DbTable<Dic> Dic { get; }
        public DbTable<Dictype> Dictype { get; }
        public DbTable<Doc> Doc { get; }
        public DbTable<Events> Events { get; }
        public DbTable<Friend> Friend { get; }
        public DbTable<Message> Message { get; }
        public DbTable<Person> Person { get; }
        public DbTable<Plan> Plan { get; }
        public DbTable<Suggestion> Suggestion { get; }
        public DbTable<Team> Team { get; }
        public DbTable<Users> Users { get; }
        public DbTable<UserToken> UserToken { get; }
        /// <summary>Raw SQL only; no table behind it.</summary>
        public DbBase Object { get; }

        /// <summary>Maps the first row of a query to T by column alias (e.g. PlanCount).</summary>
        public DbTable<T> FetchDbLogic<T>() where T : class, new()
        {
            return new DbTable<T>(_connName);
        }

        /// <summary>Raw SQL with scalar results (FetchCount).</summary>
        public DbBase FetchBaseDbLogic()
        {
            return new DbBase(_connName);
        }
    }
}
