-- The message queue's table and notification: PgsqlMessageReader reads and deletes the oldest row of its
-- topic and target from sensemq; PgsqlNotificationListener listens on messageadded, whose payload is
-- {"topic": ..., "target": ...}. A row inserted is a message published. The tests and
-- examples/MessageQueue/run.sh apply this file; running it again keeps the rows.
CREATE TABLE IF NOT EXISTS sensemq (id bigserial PRIMARY KEY, topic text NOT NULL, target text NOT NULL,
    data text NOT NULL, createddate timestamptz NOT NULL DEFAULT now());
CREATE OR REPLACE FUNCTION sensemq_notify() RETURNS trigger AS $$
BEGIN
    PERFORM pg_notify('messageadded', json_build_object('topic', NEW.topic, 'target', NEW.target)::text);
    RETURN NEW;
END $$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS sensemq_added ON sensemq;
CREATE TRIGGER sensemq_added AFTER INSERT ON sensemq FOR EACH ROW EXECUTE FUNCTION sensemq_notify();
