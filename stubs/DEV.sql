-- Part of the SQL Server stand-in: the database DEV, the program's default, made by
-- stubs/start-postgres. tmp_import is a name the scripter skips.
CREATE TABLE customers (
    id serial PRIMARY KEY,
    name varchar(100) NOT NULL,
    created date DEFAULT current_date
);

CREATE TABLE orders (
    id serial PRIMARY KEY,
    customer_id integer NOT NULL REFERENCES customers (id),
    status varchar(20) NOT NULL DEFAULT 'new'
);

CREATE INDEX ix_orders_customer ON orders (customer_id);

CREATE FUNCTION order_status_lower() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.status := lower(NEW.status);
    RETURN NEW;
END
$$;

CREATE TRIGGER tr_orders_status BEFORE INSERT OR UPDATE ON orders
    FOR EACH ROW EXECUTE FUNCTION order_status_lower();

CREATE VIEW open_orders AS
    SELECT o.id, c.name FROM orders o JOIN customers c ON c.id = o.customer_id WHERE o.status = 'new';

CREATE PROCEDURE close_order(order_id integer) LANGUAGE sql AS $$
    UPDATE orders SET status = 'closed' WHERE id = order_id
$$;

CREATE TABLE tmp_import (line text);
